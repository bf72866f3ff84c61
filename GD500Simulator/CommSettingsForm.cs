using System.IO.Ports;

namespace GD500Simulator;

/// <summary>
/// 통신 설정 창: 시리얼 / TCP Client / TCP Server 중 하나로 메인 창의 연결을 엶. 주소는 사용자가 입력.
/// </summary>
internal class CommSettingsForm : LocalizedForm
{
    private readonly MainForm _main;
    private readonly GroupBox _grpSerial = new(), _grpClient = new(), _grpServer = new();
    private readonly Label _lblCom = new(), _lblBaud = new(), _lblServerIp = new(), _lblClientPort = new(), _lblPcIp = new(), _lblServerPort = new();
    internal readonly ComboBox ComPorts = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    internal readonly ComboBox Bauds = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    internal readonly TextBox ServerIp = new(), ClientPort = new() { Text = "5000" }, PcIp = new(), ServerPort = new() { Text = "5000" };
    internal readonly Button OpenPort = new(), ClosePort = new(), Connect = new(), Disconnect = new(), StartServer = new(), StopServer = new();
    internal readonly Button Test = new();
    private readonly Button _btnNetTool = new(), _btnClose = new();
    internal readonly Label TestResult = new() { AutoSize = true };

    public CommSettingsForm(MainForm main)
    {
        _main = main;
        ClientSize = new Size(420, 390);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        Font = main.Font;

        Group(_grpSerial, 10, (_lblCom, ComPorts), (_lblBaud, Bauds), OpenPort, ClosePort);
        Group(_grpClient, 120, (_lblServerIp, ServerIp), (_lblClientPort, ClientPort), Connect, Disconnect);
        Group(_grpServer, 230, (_lblPcIp, PcIp), (_lblServerPort, ServerPort), StartServer, StopServer);
        ComPorts.Items.AddRange(SerialPort.GetPortNames().OrderBy(p => p).ToArray());
        if (ComPorts.Items.Count > 0) ComPorts.SelectedIndex = 0;
        Bauds.Items.AddRange(new object[] { "9600", "19200", "38400", "57600", "115200" });
        Bauds.SelectedItem = "115200";

        Test.SetBounds(10, 345, 100, 30);
        _btnNetTool.SetBounds(115, 345, 110, 30);
        _btnClose.SetBounds(330, 345, 80, 30);
        TestResult.Location = new Point(12, 328);
        Controls.AddRange(new Control[] { Test, _btnNetTool, _btnClose, TestResult });

        OpenPort.Click += (s, e) => Open(() => _main.Link.OpenSerial(ComPorts.Text, int.Parse(Bauds.Text)), "comm.serial");
        Connect.Click += (s, e) => Open(() => _main.Link.Connect(ServerIp.Text.Trim(), int.Parse(ClientPort.Text)), "comm.tcpClient");
        StartServer.Click += (s, e) => Open(() => _main.Link.StartServer(PcIp.Text.Trim(), int.Parse(ServerPort.Text)), "comm.tcpServer");
        foreach (var b in new[] { ClosePort, Disconnect, StopServer })
            b.Click += (s, e) => { _main.Link.Close(); UpdateButtons(); };
        Test.Click += (s, e) => RunTest();
        _btnNetTool.Click += (s, e) => MainForm.StartBeside(Path.Combine("GD500_NetTool", "GD500_NetTool.exe"), "comm.netToolMissing", "comm.launchError");
        _btnClose.Click += (s, e) => Close();

        ApplyTexts();
        UpdateButtons();
    }

    private void Group(GroupBox g, int y, (Label, Control) first, (Label, Control) second, Button open, Button close)
    {
        g.SetBounds(10, y, 400, 100);
        first.Item1.SetBounds(10, 25, 80, 20); first.Item2.SetBounds(95, 22, 150, 24);
        second.Item1.SetBounds(10, 60, 80, 20); second.Item2.SetBounds(95, 57, 150, 24);
        open.SetBounds(260, 20, 125, 28); close.SetBounds(260, 55, 125, 28);
        g.Controls.AddRange(new Control[] { first.Item1, first.Item2, second.Item1, second.Item2, open, close });
        Controls.Add(g);
    }

    private void Open(Action open, string linkKey)
    {
        try
        {
            open();
            _main.AddLog(Localizer.Translate(linkKey) + ": " + Localizer.Translate("ok"));
        }
        catch (Exception ex)
        {
            _main.AddLog(Localizer.Translate("error") + ": " + ex.Message);
            MessageBox.Show(ex.Message, Localizer.Translate("error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        UpdateButtons();
    }

    /// <summary>버전 요청 → 버전을 보여주거나, 응답이 있었는지만 알림.</summary>
    internal void RunTest()
    {
        if (!_main.Link.IsOpen) { TestResult.Text = Localizer.Translate("log.notConnectedShort"); _main.AddLog(TestResult.Text); return; }
        string? reply = _main.SendPacket(PacketBuilder.CheckVersion());
        if (PacketBuilder.TryParseVersionResponse(reply, out string version)) TestResult.Text = "Version: " + version;
        else TestResult.Text = PacketBuilder.IsSuccessResponse(reply) ? Localizer.Translate("ok") + ": " + reply : Localizer.Translate("error");
    }

    private void UpdateButtons()
    {
        var mode = _main.Link.Mode;
        OpenPort.Enabled = mode != CommLink.LinkMode.Serial; ClosePort.Enabled = mode == CommLink.LinkMode.Serial;
        Connect.Enabled = mode != CommLink.LinkMode.TcpClient; Disconnect.Enabled = mode == CommLink.LinkMode.TcpClient;
        StartServer.Enabled = mode != CommLink.LinkMode.TcpServer; StopServer.Enabled = mode == CommLink.LinkMode.TcpServer;
    }

    protected override void ApplyTexts()
    {
        Text = Localizer.Translate("comm.title");
        _grpSerial.Text = Localizer.Translate("comm.serial");
        _grpClient.Text = Localizer.Translate("comm.tcpClient");
        _grpServer.Text = Localizer.Translate("comm.tcpServer");
        _lblCom.Text = Localizer.Translate("comm.comPort");
        _lblBaud.Text = Localizer.Translate("comm.baud");
        _lblServerIp.Text = Localizer.Translate("comm.serverIp");
        _lblClientPort.Text = _lblServerPort.Text = Localizer.Translate("comm.port");
        _lblPcIp.Text = Localizer.Translate("comm.pcIp");
        OpenPort.Text = Localizer.Translate("comm.openPort");
        ClosePort.Text = Localizer.Translate("comm.closePort");
        Connect.Text = Localizer.Translate("comm.connect");
        Disconnect.Text = Localizer.Translate("comm.disconnect");
        StartServer.Text = Localizer.Translate("comm.serverStart");
        StopServer.Text = Localizer.Translate("comm.serverStop");
        Test.Text = Localizer.Translate("comm.test");
        _btnNetTool.Text = Localizer.Translate("comm.netTool");
        _btnClose.Text = Localizer.Translate("close");
    }
}
