using System.Drawing.Imaging;
using System.Net;
using System.Net.Sockets;
using GD500Controller;
using GD500Simulator;
using Xunit;

namespace GD500.Tests;

public class SimulatorTests : IDisposable
{
    readonly MainForm _main = new();
    readonly ControllerStandIn _controller = new(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));

    public SimulatorTests() => _main.Show();

    public void Dispose()
    {
        Localizer.SetLanguage(Lang.KR);
        _main.Dispose();
    }

    string LogText => string.Join("\n", _main.Log.Items.Cast<string>());

    [Fact]
    public void CommandButtonPacketReachesTheControllerAndTheReplyIsLogged()
    {
        _main.Link.Connect("127.0.0.1", _controller.Listen(0));

        // Buttons are fetched by their field names, so renaming those fields breaks these tests.
        Dialogs.Field<Button>(_main, "_btnPowerOn").PerformClick();
        _main.Brightness.Value = 5;
        Dialogs.Field<Button>(_main, "_btnBrightness").PerformClick();

        Assert.Equal("on", _controller.Settings["power"]);
        Assert.Equal("005", _controller.Settings["brightness"]);
        Assert.Contains(">> #{P0}#", LogText);
        Assert.Contains("<< #{P0}#", LogText);
    }

    [Fact]
    public void VersionTestShowsTheControllerVersion()
    {
        _main.Link.Connect("127.0.0.1", _controller.Listen(0));
        using var comm = new CommSettingsForm(_main);

        comm.RunTest();

        Assert.Contains(ControllerStandIn.Version, comm.TestResult.Text);
    }

    [Fact]
    public void SendWithNoLinkIsLoggedAsNotConnected()
    {
        Assert.Null(_main.SendPacket(PacketBuilder.PowerOn()));
        Assert.Contains(Localizer.Translate("log.notConnected"), LogText);
    }

    [Fact]
    public void BrokenLinkIsReopenedAndThePacketSentAgain()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var received = new List<string>();
        // The first accepted connection is closed at once, so the app's first send meets a dead
        // socket. The second connection is read once and its bytes are echoed back as the reply.
        new Thread(() =>
        {
            listener.AcceptTcpClient().Close();
            using var again = listener.AcceptTcpClient();
            var buf = new byte[256];
            int n = again.GetStream().Read(buf, 0, buf.Length);
            received.Add(System.Text.Encoding.ASCII.GetString(buf, 0, n));
            again.GetStream().Write(buf, 0, n);
        }) { IsBackground = true }.Start();
        _main.Link.Connect("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
        // The pause lets the close land before the send, so the send hits the broken link instead
        // of racing it.
        Thread.Sleep(200);

        Assert.Equal("#{CR}#", _main.SendPacket(PacketBuilder.Reset()));

        // A single entry shows that the packet arrived only on the reopened connection.
        Assert.Equal(new[] { "#{CR}#" }, received);
        Assert.Contains(Localizer.Translate("conn.reconnDetect"), LogText);
        Assert.Contains(Localizer.Translate("conn.reconnDone"), LogText);
        listener.Stop();
    }

    [Fact]
    public void LanguageSwitchRelabelsTheMainWindow()
    {
        Dialogs.Field<Button>(_main, "_btnEn").PerformClick();

        Assert.Equal("Power On", Dialogs.Field<Button>(_main, "_btnPowerOn").Text);
        Assert.Equal("1 - Red", _main.ColorList.Text);
    }

    [Fact]
    public void TextPacketIsDrawnInItsColourInsideItsSection()
    {
        var canvas = new PreviewRenderer(64, 32).Render("#{S0(10,4,40,20) F3 C1 :AB}#");

        var red = Enumerable.Range(0, 64).SelectMany(x => Enumerable.Range(0, 32).Select(y => (x, y)))
            .Where(p => canvas.GetPixel(p.x, p.y).ToArgb() == Color.Red.ToArgb()).ToList();
        Assert.NotEmpty(red);
        // Per this check, the section spans x from 10 up to but not including 40, and y from 4 up
        // to but not including 20.
        Assert.All(red, p => Assert.True(p.x >= 10 && p.x < 40 && p.y >= 4 && p.y < 20));
    }

    [Fact]
    public void GlyphTableBitsMatchTheDrawnGlyph()
    {
        using var bmp = new Bitmap(16, 16, PixelFormat.Format32bppArgb);
        var bd = bmp.LockBits(new Rectangle(0, 0, 16, 16), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
        // The pixels are written straight into the locked buffer, so it must be unlocked before
        // GetPixel reads them.
        Mina2FontRenderer.DrawKr16x16(bd, 16, 16, 0, 0, '한', 7);
        bmp.UnlockBits(bd);

        var drawn = GlyphRaster.Draw('한', 16, 16);
        // Requiring at least one set bit keeps the comparison below from passing on a blank glyph.
        Assert.Contains(true, drawn.Cast<bool>());
        for (int y = 0; y < 16; y++)
            for (int x = 0; x < 16; x++)
                Assert.Equal(drawn[y, x], bmp.GetPixel(x, y).ToArgb() == Color.White.ToArgb());
    }

    [Fact]
    public void PacketsThatShowNothingAndBadColourCharsAreRefused()
    {
        Assert.Null(PacketParser.Parse(PacketBuilder.PowerOn()));
        Assert.Null(PacketParser.Parse(PacketBuilder.CheckVersion()));
        Assert.Equal(4, PacketParser.Parse("#{CF4}#")!.FillColorIndex);
        // Per these checks, uppercase letters map like hex digits ('B' is 11), while lowercase
        // letters and punctuation give -1.
        Assert.Equal(-1, PacketParser.ParseColorChar('a'));
        Assert.Equal(-1, PacketParser.ParseColorChar('?'));
        Assert.Equal(11, PacketParser.ParseColorChar('B'));
    }
}
