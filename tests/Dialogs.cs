using System.Reflection;

namespace GD500.Tests;

/// <summary>
/// Closes the message boxes that a job opens on the test's thread and keeps their texts, so a
/// modal box does not hang the run.
/// </summary>
public sealed class Dialogs : IDisposable
{
    public readonly List<string> Texts = new();
    readonly System.Windows.Forms.Timer _timer = new() { Interval = 100 };
    readonly HashSet<Form> _before;

    public Dialogs(DialogResult answer = DialogResult.OK)
    {
        _before = new HashSet<Form>(Application.OpenForms.Cast<Form>());
        _timer.Tick += (s, e) =>
        {
            foreach (var f in Application.OpenForms.Cast<Form>().Where(f => !_before.Contains(f)).ToList())
            {
                Texts.Add(string.Join("\n", f.Controls.Cast<Control>().Select(c => c.Text).Prepend(f.Text)));
                f.DialogResult = answer;
                f.Close();
            }
        };
        _timer.Start();
    }

    public void Dispose() => _timer.Dispose();

    public static object Call(object target, string method, params object[] args) =>
        target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null,
            args.Select(a => a.GetType()).ToArray(), null)!.Invoke(target, args);

    public static T Field<T>(object target, string name) =>
        (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(target);
}
