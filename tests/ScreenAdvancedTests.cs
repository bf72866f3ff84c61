using GD500Controller;
using GD500Simulator;
using Xunit;

namespace GD500.Tests;

public class ScreenAdvancedTests : IDisposable
{
    readonly MainForm _main = new();
    /// <summary>
    /// A new temp path per instance keeps each test's stored settings apart from the others.
    /// </summary>
    readonly ControllerStandIn _controller = new(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));

    public ScreenAdvancedTests() => _main.Show();

    public void Dispose()
    {
        Mina2FontRenderer.ColorMode = "";
        _main.Dispose();
    }

    AdvancedForm LinkedAdvanced()
    {
        _main.Link.Connect("127.0.0.1", _controller.Listen(0));
        var adv = new AdvancedForm(_main);
        adv.Show();
        return adv;
    }

    [Fact]
    public void ApplySendsTheLayoutAndSetsColourModeAndPreviewSize()
    {
        _main.Link.Connect("127.0.0.1", _controller.Listen(0));
        using var screen = new ScreenSettingsForm(_main);
        (screen.PanelW.Value, screen.PanelH.Value, screen.Across.Value, screen.Down.Value) = (64, 32, 2, 1);
        screen.Connectors.SelectedIndex = 1;
        screen.Boards.SelectedIndex = 1;
        screen.Colors.SelectedItem = "3BPP(8Color)";
        screen.Scan.SelectedItem = "16(B)";

        screen.DoApply();

        Assert.Equal("4_16_064x032_128x064_M1_L2", _controller.Settings["screen"]);
        Assert.Equal("3BPP(8Color)", Mina2FontRenderer.ColorMode);
        Assert.Equal(new Size(128, 64), _main.ScreenSize);
    }

    [Fact]
    public void ApplyWithNoLinkChangesOnlyThePreview()
    {
        using var screen = new ScreenSettingsForm(_main);
        screen.Down.Value = 2;

        screen.DoApply();

        Assert.Equal(new Size(128, 64), _main.ScreenSize);
        // With no link, the apply still resizes the preview but logs the not-connected notice. The
        // absence of any '>> ' entry shows that no packet went out.
        Assert.Contains(_main.Log.Items.Cast<string>(), l => l.EndsWith(Localizer.Translate("screen.notConnPreview")));
        Assert.DoesNotContain(_main.Log.Items.Cast<string>(), l => l.Contains(">> "));
    }

    [Fact]
    public void ReadTimeShowsTheClockThatSyncTimeSet()
    {
        using var adv = LinkedAdvanced();
        _main.SendPacket("#{CT2001013120000}#");
        adv.DoReadTime();
        // Matching only up to the tens of seconds tolerates the clock moving on between the set
        // and the read.
        Assert.StartsWith("20-01-01 " + Localizer.Translate("day.wed") + "\n12:00:0", adv.TimeText.Text);

        adv.SyncTime.PerformClick();
        adv.DoReadTime();

        Assert.StartsWith(DateTime.Now.ToString("yy-MM-dd "), adv.TimeText.Text);
    }

    [Fact]
    public void TimeReplyWithADayPastSaturdayShowsAQuestionMark()
    {
        Assert.True(PacketBuilder.TryParseTimeResponse("#{CT2501017120000}#", out string shown));
        Assert.Equal("25-01-01 ?\n12:00:00", shown);
    }

    [Fact]
    public void RelayPairIsSent()
    {
        using var adv = LinkedAdvanced();
        (adv.Relay1.SelectedIndex, adv.Relay2.SelectedIndex) = (2, 1);

        adv.Relay.PerformClick();

        Assert.Equal("005999", _controller.Settings["relays"]);
    }

    [Fact]
    public void PortSpeedIsSent()
    {
        using var adv = LinkedAdvanced();
        (adv.Ports.SelectedItem, adv.Speeds.SelectedItem) = ("2", "9600");

        adv.BaudCfg.PerformClick();

        Assert.Equal("9600", _controller.Settings["port2"]);
    }

    [Fact]
    public void FactoryResetIsAskedThenSent()
    {
        using var adv = LinkedAdvanced();
        adv.Relay.PerformClick();
        Assert.NotEmpty(_controller.Settings);

        // The scoped Dialogs answers the confirmation with OK, letting the click go on to send the
        // reset.
        using (new Dialogs(DialogResult.OK)) adv.Factory.PerformClick();

        Assert.Empty(_controller.Settings);
        Assert.Contains(_main.Log.Items.Cast<string>(), l => l.EndsWith("<< " + PacketBuilder.FactoryReset()));
    }
}
