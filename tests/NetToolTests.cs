using NT1Module;
using SelmeTor;
using SelmeTor.Models;
using SelmeTor.Protocol;
using Xunit;

namespace GD500.Tests;

public class NetToolTests : IDisposable
{
    readonly NT1ModuleStandIn _modules = new(2);
    readonly DeviceScanner _scanner = new();

    public void Dispose()
    {
        _scanner.Dispose();
        _modules.Dispose();
    }

    async Task<List<NT1Device>> Search()
    {
        var loaded = new List<NT1Device>();
        _scanner.ParametersLoaded += loaded.Add;
        await _scanner.SearchAsync();
        _scanner.ParametersLoaded -= loaded.Add;
        return loaded;
    }

    [Fact]
    public void Page0RoundTripsAndChecksumFollowsTheData()
    {
        var p = new NT1Parameters { LocalIP = "10.1.2.3", Mode = NetworkMode.TcpClient, RemotePort = 9000, DhcpEnabled = true, Password = "pw" };
        var page = new byte[406];
        p.ToPage0(page);
        var back = NT1Parameters.FromPage0(page);
        Assert.Equal(("10.1.2.3", NetworkMode.TcpClient, 9000, true, "pw"), (back.LocalIP, back.Mode, back.RemotePort, back.DhcpEnabled, back.Password));

        var oldData = new byte[406];
        var oldCrc = NT1Protocol.Crc16Ibm(oldData);
        var updated = NT1Protocol.ComputeNewChecksum(new byte[] { (byte)oldCrc, (byte)(oldCrc >> 8), 7, 9 }, oldData, page);
        var newCrc = NT1Protocol.Crc16Ibm(page);
        Assert.Equal(new byte[] { (byte)newCrc, (byte)(newCrc >> 8), 7, 9 }, updated);
    }

    [Fact]
    public async Task SearchFindsTwoModulesWithTheirPages()
    {
        var found = await Search();

        Assert.Equal(2, found.Count);
        Assert.All(found, d => Assert.All(d.PageData, p => Assert.NotNull(p)));
        Assert.Equal(new[] { "192.168.3.7", "192.168.3.8" }, found.Select(d => d.LocalIP).OrderBy(s => s));
        Assert.Contains(found, d => d.SerialNumber == "NT1SN000001");
    }

    [Fact]
    public async Task WriteIsReadBackAndRestoreBringsTheFactoryIp()
    {
        var dev = (await Search())[0];
        string factoryIp = dev.LocalIP;
        var p = NT1Parameters.FromPage0(dev.PageData[0]);
        p.LocalIP = "192.168.3.77";

        Assert.True(await _scanner.WriteParametersAsync(dev, p));
        p.LocalIP = "192.168.3.78";
        Assert.True(await _scanner.WriteParametersAsync(dev, p));
        Assert.Contains((await Search()), d => d.MacAddress == dev.MacAddress && d.LocalIP == "192.168.3.78");

        dev = (await Search()).First(d => d.MacAddress == dev.MacAddress);
        await _scanner.RestoreAsync(dev);
        Assert.Contains((await Search()), d => d.MacAddress == dev.MacAddress && d.LocalIP == factoryIp);
    }

    [Fact]
    public async Task WriteWithAChecksumThatDoesNotFitFails()
    {
        var dev = (await Search())[0];
        dev.PageChecksum[0] = new byte[4];
        var p = NT1Parameters.FromPage0(dev.PageData[0]);
        p.LocalIP = "192.168.3.99";

        Assert.False(await _scanner.WriteParametersAsync(dev, p));
        Assert.DoesNotContain((await Search()), d => d.LocalIP == "192.168.3.99");
    }

    [Fact]
    public async Task ApplyRefusesAModuleWithoutParameters()
    {
        using var form = new MainForm();
        typeof(MainForm).GetField("_selectedDevice", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
            .SetValue(form, new NT1Device { MacBytes = new byte[6] });
        using var dialogs = new Dialogs(DialogResult.Yes);

        await (Task)Dialogs.Call(form, "DoApply");

        Assert.Equal("Cannot apply", dialogs.Texts.Single().Split('\n')[0]);
    }

    [Fact]
    public void TcpClientModeEnablesTheRemoteFields()
    {
        using var form = new MainForm();
        var mode = Dialogs.Field<ComboBox>(form, "_cmbNetMode");
        mode.SelectedItem = "TCP client";

        Assert.True(Dialogs.Field<TextBox>(form, "_txtRemoteIP").Enabled && Dialogs.Field<TextBox>(form, "_txtRemotePort").Enabled);
        Assert.Equal("0", Dialogs.Field<TextBox>(form, "_txtLocalPort").Text);
    }
}
