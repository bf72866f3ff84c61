using GD500Simulator;
using Xunit;

namespace GD500.Tests;

public class PreviewTests : IDisposable
{
    readonly MainForm _main = new();
    readonly PreviewForm _preview;

    public PreviewTests()
    {
        _preview = new PreviewForm(_main);
        _preview.Show();
    }

    public void Dispose()
    {
        _preview.Dispose();
        _main.Dispose();
    }

    List<Point> Lit(Color c) =>
        Enumerable.Range(0, _preview.Canvas.Width).SelectMany(x => Enumerable.Range(0, _preview.Canvas.Height).Select(y => new Point(x, y)))
            .Where(p => _preview.Canvas.GetPixel(p.X, p.Y).ToArgb() == c.ToArgb()).ToList();

    [Fact]
    public void TextPacketIsDrawnAtTheChosenZoom()
    {
        _preview.Zoom.SelectedIndex = 2;
        _main.SendPacket("#{S0(0,0,0,16) C1 F3 :A}#");

        var red = Lit(Color.Red);
        Assert.NotEmpty(red);
        using var shown = new Bitmap(_preview.View.Width, _preview.View.Height);
        _preview.View.DrawToBitmap(shown, new Rectangle(0, 0, shown.Width, shown.Height));
        Assert.All(red, p => Assert.Equal(Color.Red.ToArgb(), shown.GetPixel(p.X * 2 + 1, p.Y * 2 + 1).ToArgb()));
    }

    [Fact]
    public void TwoPacketsInOneSendAreBothDrawn()
    {
        _preview.ShowPackets("#{S0(0,0,64,16) C1 :A}# #{S1(64,0,128,16) C2 :B}#");

        Assert.NotEmpty(Lit(Color.Red));
        Assert.NotEmpty(Lit(Color.Lime));
        Assert.Equal(string.Format(Localizer.Translate("preview.renderDoneMultiFmt"), 2, 128, 32), _preview.Status.Text);
    }

    [Fact]
    public void ScrollFramesMoveTheTextLeft()
    {
        _preview.ShowPackets("#{S0(0,0,0,16) M1 X5 Y0 C1 F3 :AB}#");
        Assert.True(_preview.ScrollTimer.Enabled);
        for (int i = 0; i < 10; i++) _preview.ScrollTick();
        int before = Lit(Color.Red).Min(p => p.X);

        for (int i = 0; i < 5; i++) _preview.ScrollTick();

        Assert.Equal(before - 5, Lit(Color.Red).Min(p => p.X));
    }

    [Fact]
    public void BlinkAlternatesWithABlankFrame()
    {
        _preview.ShowPackets("#{S0(0,0,0,16) M2 B2 C1 F3 :AB}#");
        Assert.NotEmpty(Lit(Color.Red));

        _preview.BlinkTick();
        Assert.Empty(Lit(Color.Red));
        _preview.BlinkTick();
        Assert.NotEmpty(Lit(Color.Red));
    }

    [Fact]
    public void TimePlaceholderIsDrawnWithTheClock()
    {
        const string packet = "#{S0(0,0,0,16) C1 F3 :/Th:/Tm:/Ts}#";
        for (int attempt = 0; ; attempt++)
        {
            var now = DateTime.Now;
            _preview.ShowPackets(packet);
            var expected = new PreviewRenderer(128, 32).Render(TimePlaceholders.ExpandPacket(packet, now));
            bool same = Enumerable.Range(0, 128).All(x => Enumerable.Range(0, 32).All(y => expected.GetPixel(x, y) == _preview.Canvas.GetPixel(x, y)));
            if (same || attempt == 2) { Assert.True(same); break; }
        }
        Assert.True(_preview.TimeTimer.Enabled);
    }

    [Fact]
    public void BackgroundSlotIsDrawnAndAnAnimationWithAMissingSlotIsReported()
    {
        string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, PreviewForm.BackgroundFolder);
        Directory.CreateDirectory(dir);
        using (var bmp = new Bitmap(128, 32))
        {
            using (var g = Graphics.FromImage(bmp)) g.Clear(Color.Blue);
            bmp.Save(Path.Combine(dir, "file1.bmp"), System.Drawing.Imaging.ImageFormat.Bmp);
        }
        File.Delete(Path.Combine(dir, "file2.bmp"));

        _main.SendPacket(PacketBuilder.Background("1"));
        Assert.Equal(128 * 32, Lit(Color.Blue).Count);

        _preview.ShowPackets("#{CB(1,2,100)}#");
        Assert.Equal(string.Format(Localizer.Translate("preview.cbSlotMissing"), 2, 1, 2, 100), _preview.Status.Text);
        Assert.False(_preview.BgTimer.Enabled);
    }

    [Fact]
    public void BackgroundAnimationArgumentsAreChecked()
    {
        _preview.ShowPackets("#{CB(1,x,100)}#");
        Assert.Equal(string.Format(Localizer.Translate("preview.cbArgErr"), "(1,x,100)"), _preview.Status.Text);
        _preview.ShowPackets("#{CB(3,2,100)}#");
        Assert.Equal(string.Format(Localizer.Translate("preview.cbRangeErr"), 3, 2, 100), _preview.Status.Text);
    }

    [Fact]
    public void PaintedPixelIsUndoneAndRedone()
    {
        _preview.PixelColor.SelectedIndex = 1;
        _preview.BeginStroke(new Point(5, 5), black: false);
        Assert.Equal(new[] { new Point(5, 5) }, Lit(Color.Red));

        _preview.Undo();
        Assert.Empty(Lit(Color.Red));
        _preview.Redo();
        Assert.Equal(new[] { new Point(5, 5) }, Lit(Color.Red));
    }

    [Fact]
    public void ShiftDragDrawsOneStraightLine()
    {
        _preview.PixelColor.SelectedIndex = 1;
        _preview.BeginStroke(new Point(0, 3), black: false);
        _preview.ContinueStroke(new Point(5, 9), straight: true);
        _preview.ContinueStroke(new Point(9, 3), straight: true);

        Assert.Equal(Enumerable.Range(0, 10).Select(x => new Point(x, 3)), Lit(Color.Red).OrderBy(p => p.X));
    }

    [Fact]
    public void SavedBmpOpensAgainEqual()
    {
        _main.SendPacket("#{S0(0,0,0,16) C3 F3 :Save}#");
        _preview.AddOverlay();
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".bmp");
        _preview.SaveBmp(path);
        using var saved = new Bitmap(path);

        _preview.ClearCanvas();
        _preview.OpenBmp(path);

        for (int x = 0; x < 128; x++)
            for (int y = 0; y < 32; y++)
                Assert.Equal(saved.GetPixel(x, y).ToArgb(), _preview.Canvas.GetPixel(x, y).ToArgb());
        Assert.NotEmpty(Lit(Color.Yellow));
    }
}
