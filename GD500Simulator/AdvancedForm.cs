namespace GD500Simulator;

/// <summary>고급 기능 창: 시간 읽기/동기화, 릴레이, 포트별 통신 속도, 공장 초기화, 펌웨어 업그레이드.</summary>
internal class AdvancedForm : LocalizedForm
{
    /// <summary>컨트롤러 제조사의 펌웨어 업그레이드 프로그램 (시뮬레이터 옆).</summary>
    internal const string FirmwareProgram = "GD500_FirmwareUpgrade.exe";

    /// <summary>PacketBuilder 릴레이 코드 순서 (000, 999, 005, 010, 020, 030, 060, 100, 200, 500, 998).</summary>
    private static readonly string[] RelayKeys =
        { "relay.off", "relay.on", "relay.0.5s", "relay.1s", "relay.2s", "relay.3s", "relay.6s", "relay.10s", "relay.20s", "relay.50s", "relay.99.8s" };

    private readonly MainForm _main;
    internal readonly Button ReadTime = new(), SyncTime = new(), Relay = new(), BaudCfg = new(), Factory = new();
    private readonly Button _btnFirmware = new(), _btnClose = new();
    internal readonly Label TimeText = new() { AutoSize = false };
    private readonly Label _lblRelay1 = new(), _lblRelay2 = new(), _lblPort = new(), _lblSpeed = new();
    internal readonly ComboBox Relay1 = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    internal readonly ComboBox Relay2 = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    internal readonly ComboBox Ports = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    internal readonly ComboBox Speeds = new() { DropDownStyle = ComboBoxStyle.DropDownList };

    public AdvancedForm(MainForm main)
    {
        _main = main;
        ClientSize = new Size(400, 290);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        Font = main.Font;

        ReadTime.SetBounds(10, 10, 110, 30); SyncTime.SetBounds(125, 10, 110, 30);
        TimeText.SetBounds(245, 8, 150, 36);
        _lblRelay1.SetBounds(10, 60, 65, 20); Relay1.SetBounds(78, 57, 85, 24);
        _lblRelay2.SetBounds(170, 60, 65, 20); Relay2.SetBounds(238, 57, 85, 24);
        Relay.SetBounds(10, 88, 150, 30);
        _lblPort.SetBounds(10, 138, 40, 20); Ports.SetBounds(52, 135, 60, 24);
        _lblSpeed.SetBounds(120, 138, 40, 20); Speeds.SetBounds(162, 135, 90, 24);
        BaudCfg.SetBounds(10, 166, 150, 30);
        Factory.SetBounds(10, 215, 150, 30); _btnFirmware.SetBounds(170, 215, 160, 30);
        _btnClose.SetBounds(305, 252, 85, 30);
        Controls.AddRange(new Control[] { ReadTime, SyncTime, TimeText, _lblRelay1, Relay1, _lblRelay2, Relay2, Relay,
            _lblPort, Ports, _lblSpeed, Speeds, BaudCfg, Factory, _btnFirmware, _btnClose });

        for (int i = 0; i < RelayKeys.Length; i++)
        {
            Relay1.Items.Add(new Localizer.Item(i.ToString(), RelayKeys[i]));
            Relay2.Items.Add(new Localizer.Item(i.ToString(), RelayKeys[i]));
        }
        Relay1.SelectedIndex = Relay2.SelectedIndex = 0;
        Ports.Items.AddRange(new object[] { "1", "2" });
        Speeds.Items.AddRange(new object[] { "9600", "19200", "38400", "57600", "115200" });
        Ports.SelectedIndex = 0;
        Speeds.SelectedItem = "115200";

        ReadTime.Click += (s, e) => DoReadTime();
        SyncTime.Click += (s, e) => _main.SendPacket(PacketBuilder.SyncTime());
        Relay.Click += (s, e) => _main.SendPacket(PacketBuilder.RelayControl(Relay1.SelectedIndex, Relay2.SelectedIndex));
        BaudCfg.Click += (s, e) => _main.SendPacket(PacketBuilder.SetBaudRate(int.Parse(Ports.Text), Speeds.Text));
        Factory.Click += (s, e) =>
        {
            if (Confirm(Localizer.Translate("adv.factory") + "?") == DialogResult.OK)
                _main.SendPacket(PacketBuilder.FactoryReset());
        };
        _btnFirmware.Click += (s, e) => OpenFirmwareTool();
        _btnClose.Click += (s, e) => Close();

        ApplyTexts();
    }

    /// <summary>확인/취소 질문 (버튼은 현재 언어).</summary>
    private DialogResult Confirm(string question)
    {
        using var dlg = new Form { Text = Localizer.Translate("warning"), ClientSize = new Size(280, 100), FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, Font = Font };
        var ok = new Button { Text = Localizer.Translate("ok"), DialogResult = DialogResult.OK, Bounds = new Rectangle(100, 60, 80, 28) };
        var cancel = new Button { Text = Localizer.Translate("cancel"), DialogResult = DialogResult.Cancel, Bounds = new Rectangle(190, 60, 80, 28) };
        dlg.Controls.AddRange(new Control[] { new Label { Text = question, Bounds = new Rectangle(10, 15, 260, 40) }, ok, cancel });
        dlg.AcceptButton = ok;
        dlg.CancelButton = cancel;
        return dlg.ShowDialog(this);
    }

    internal void DoReadTime()
    {
        string? reply = _main.SendPacket(PacketBuilder.ReadTime());
        if (PacketBuilder.TryParseTimeResponse(reply, out string time)) TimeText.Text = time;
    }

    /// <summary>셸로 엶 (없으면 adv.fileMissing, 못 열면 adv.cannotOpenFile).</summary>
    private void OpenFirmwareTool()
    {
        string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FirmwareProgram);
        if (!File.Exists(path))
        {
            MessageBox.Show(Localizer.Translate("adv.fileMissing") + "\n" + path, Localizer.Translate("error"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception) { MessageBox.Show(Localizer.Translate("adv.cannotOpenFile"), Localizer.Translate("error"), MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    protected override void ApplyTexts()
    {
        Text = Localizer.Translate("adv.title");
        ReadTime.Text = Localizer.Translate("adv.readTime");
        SyncTime.Text = Localizer.Translate("adv.syncTime");
        Relay.Text = Localizer.Translate("adv.relay");
        _lblRelay1.Text = Localizer.Translate("adv.relay1");
        _lblRelay2.Text = Localizer.Translate("adv.relay2");
        Factory.Text = Localizer.Translate("adv.factory");
        _btnFirmware.Text = Localizer.Translate("adv.firmware");
        BaudCfg.Text = Localizer.Translate("adv.baudCfg");
        _lblPort.Text = Localizer.Translate("adv.portLabel");
        _lblSpeed.Text = Localizer.Translate("adv.speedLabel");
        _btnClose.Text = Localizer.Translate("close");
        MainForm.RelabelItems(Relay1);
        MainForm.RelabelItems(Relay2);
    }
}
