namespace GD500Simulator;

/// <summary>언어가 바뀌면 ApplyTexts로 다시 표시하는 창.</summary>
internal abstract class LocalizedForm : Form
{
    protected LocalizedForm() => Localizer.LanguageChanged += ApplyTexts;

    protected abstract void ApplyTexts();

    protected override void Dispose(bool disposing)
    {
        Localizer.LanguageChanged -= ApplyTexts;
        base.Dispose(disposing);
    }
}
