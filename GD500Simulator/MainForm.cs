using System.Diagnostics;
using System.Text.RegularExpressions;

namespace GD500Simulator;

/// <summary>
/// 메인 창: 패킷 행, 명령 버튼, 통신 로그. 모든 패킷은 SendPacket을 거쳐 연결(CommLink)로 나감.
/// </summary>
internal class MainForm : LocalizedForm
{
    /// <summary>패킷 초기화가 되돌리는 예제 (README의 패킷 종류마다 한 줄).</summary>
    internal static readonly string[] ExamplePackets =
    {
        "#{S0(0,0,0,16) H1 C1 F3 :GD500 /C2OK}#",
        "#{S1(0,16,0,32) F3 C3 :안녕하세요}#",
        "#{S1(0,16,0,32) F2 C6 :작은 글씨}#",
        "#{S2(0,0,0,24) F8 C7 :한글 24}#",
        "#{S3(0,0,0,0) F10 C1 :가A}#",
        "#{S4(0,0,0,0) F11 C2 :12:34}#",
        "#{S5(0,0,0,16) M1 X5 Y2 F3 C3 :Scrolling text / 흐르는 글자}#",
        "#{S6(0,16,0,32) M2 B2 F3 C1 :Blink}#",
        "#{S7(0,0,0,16) H1 F3 C6 :/Th:/Tm:/Ts}#",
        "#{RECT(0,0,64,32,1) FILL(4,4,20,10,2) DITHER(30,4,20,10,4) HLINE(0,28,64,3) VLINE(60,0,32,6) CIRCLE(90,16,12,5) DISC(115,16,8,7)}#",
        "#{CF4}#",
        "#{CB1}#",
        "#{CB(1,2,500)}#",
    };

    internal static readonly string[] ColorKeys =
        { "color.black", "color.red", "color.green", "color.yellow", "color.blue", "color.pink", "color.cyan", "color.white" };

    internal readonly CommLink Link = new();
    /// <summary>보낸 패킷마다 (미리보기가 그림).</summary>
    public event Action<string>? PacketSent;
    /// <summary>화면 크기(픽셀): 화면 설정의 적용으로 바뀜.</summary>
    public Size ScreenSize { get; private set; } = new(128, 32);
    public event Action? ScreenSizeChanged;

    private readonly Label _lblTitle = new() { AutoSize = true, Font = new Font(SystemFonts.DefaultFont.FontFamily, 12f, FontStyle.Bold), Location = new Point(10, 8) };
    private readonly LinkLabel _lnkGuide = new() { AutoSize = true, Location = new Point(600, 12) };
    private readonly Button _btnKr = new() { Text = "KR", Location = new Point(708, 6), Size = new Size(45, 26) };
    private readonly Button _btnEn = new() { Text = "EN", Location = new Point(758, 6), Size = new Size(45, 26) };

    internal readonly List<TextBox> PacketBoxes = new();
    private readonly List<Button> _sendButtons = new();
    private readonly Button _btnResetPackets = new();
    private readonly Button _btnClearLog = new();
    private readonly Button _btnCommSetting = new(), _btnScreenSetting = new(), _btnPreview = new(), _btnAdvanced = new(), _btnBgUpload = new();
    private readonly Button _btnClearScreen = new(), _btnPowerOn = new(), _btnColorFill = new(), _btnCtrlReset = new(), _btnBrightness = new(), _btnBackground = new();
    internal readonly ComboBox ColorList = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    internal readonly NumericUpDown Brightness = new() { Minimum = 0, Maximum = 100, Value = 50 };
    internal readonly ComboBox BackgroundList = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly Label _lblLog = new() { AutoSize = true };
    internal readonly ListBox Log = new() { HorizontalScrollbar = true };

    public MainForm()
    {
        ClientSize = new Size(810, 640);
        StartPosition = FormStartPosition.CenterScreen;

        Controls.AddRange(new Control[] { _lblTitle, _lnkGuide, _btnKr, _btnEn });
        _btnKr.Click += (s, e) => Localizer.SetLanguage(Lang.KR);
        _btnEn.Click += (s, e) => Localizer.SetLanguage(Lang.EN);
        _lnkGuide.LinkClicked += (s, e) => OpenGuide();

        // 패킷 행
        for (int i = 0; i < ExamplePackets.Length; i++)
        {
            var box = new TextBox { Location = new Point(10, 42 + i * 28), Width = 600 };
            var send = new Button { Location = new Point(615, 40 + i * 28), Size = new Size(60, 25) };
            send.Click += (s, e) => SendText(box.Text);
            PacketBoxes.Add(box);
            _sendButtons.Add(send);
            Controls.Add(box);
            Controls.Add(send);
        }
        ResetPackets();

        // 오른쪽 버튼 열
        int y = 40;
        foreach (var b in new[] { _btnResetPackets, _btnCommSetting, _btnScreenSetting, _btnPreview, _btnAdvanced, _btnBgUpload })
        {
            b.SetBounds(685, y, 118, 28);
            Controls.Add(b);
            y += 34;
        }
        _btnResetPackets.Click += (s, e) => ResetPackets();
        _btnCommSetting.Click += (s, e) => new CommSettingsForm(this).Show(this);
        _btnBgUpload.Click += (s, e) => StartBeside("BMPEthernetSender.exe");
        _btnScreenSetting.Click += (s, e) => new ScreenSettingsForm(this).Show(this);
        _btnAdvanced.Click += (s, e) => new AdvancedForm(this).Show(this);
        _btnPreview.Click += (s, e) => new PreviewForm(this).Show(this);

        // 명령 버튼 줄
        int cy = 42 + ExamplePackets.Length * 28 + 6;
        Place(_btnClearScreen, 10, cy, 95); Place(_btnPowerOn, 110, cy, 95);
        Place(_btnColorFill, 210, cy, 95); Place(ColorList, 308, cy + 2, 110);
        Place(_btnCtrlReset, 425, cy, 110);
        cy += 32;
        Place(_btnBrightness, 10, cy, 95); Place(Brightness, 110, cy + 2, 60);
        Place(_btnBackground, 210, cy, 120); Place(BackgroundList, 333, cy + 2, 130);
        _btnClearScreen.Click += (s, e) => SendPacket(PacketBuilder.ClearScreen());
        _btnPowerOn.Click += (s, e) => SendPacket(PacketBuilder.PowerOn());
        _btnColorFill.Click += (s, e) => SendPacket(PacketBuilder.ColorFill(int.Parse(((Localizer.Item)ColorList.SelectedItem).Value)));
        _btnCtrlReset.Click += (s, e) => SendPacket(PacketBuilder.Reset());
        _btnBrightness.Click += (s, e) => SendPacket(PacketBuilder.SetBrightness((int)Brightness.Value));
        _btnBackground.Click += (s, e) => SendPacket(PacketBuilder.Background(((Localizer.Item)BackgroundList.SelectedItem).Value));
        for (int i = 0; i < ColorKeys.Length; i++) ColorList.Items.Add(new Localizer.Item(i.ToString(), ColorKeys[i]));
        BackgroundList.Items.Add(new Localizer.Item("0", "bg.none"));
        for (int i = 1; i <= 9; i++) BackgroundList.Items.Add(new Localizer.Item(i.ToString(), "bg.n" + i));
        BackgroundList.Items.Add(new Localizer.Item("C", "bg.clearMem"));
        ColorList.SelectedIndex = 1;
        BackgroundList.SelectedIndex = 1;

        // 통신 로그
        cy += 36;
        Place(_lblLog, 10, cy + 4, 200);
        Place(_btnClearLog, 685, cy, 118);
        _btnClearLog.Click += (s, e) => Log.Items.Clear();
        Log.SetBounds(10, cy + 30, 793, ClientSize.Height - cy - 40);
        Log.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;
        Controls.Add(Log);

        ApplyTexts();
        AddLog(Localizer.Translate("log.startHint"));
    }

    private void Place(Control c, int x, int y, int w)
    {
        c.SetBounds(x, y, w, c is Button ? 28 : c.Height);
        Controls.Add(c);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        Link.Close();
        base.OnFormClosed(e);
    }

    protected override void ApplyTexts()
    {
        Text = Localizer.Translate("title.app");
        _lblTitle.Text = Localizer.Translate("title.app");
        _lnkGuide.Text = Localizer.Translate("topbar.guide");
        foreach (var b in _sendButtons) b.Text = Localizer.Translate("btn.send");
        _btnResetPackets.Text = Localizer.Translate("btn.resetPackets");
        _btnClearLog.Text = Localizer.Translate("btn.clearLog");
        _btnCommSetting.Text = Localizer.Translate("btn.commSetting");
        _btnScreenSetting.Text = Localizer.Translate("btn.screenSetting");
        _btnPreview.Text = Localizer.Translate("btn.preview");
        _btnAdvanced.Text = Localizer.Translate("btn.advanced");
        _btnBgUpload.Text = Localizer.Translate("btn.bgUpload");
        _btnClearScreen.Text = Localizer.Translate("btn.clearScreen");
        _btnPowerOn.Text = Localizer.Translate("btn.powerOn");
        _btnColorFill.Text = Localizer.Translate("btn.colorFill");
        _btnCtrlReset.Text = Localizer.Translate("btn.ctrlReset");
        _btnBrightness.Text = Localizer.Translate("btn.brightness");
        _btnBackground.Text = Localizer.Translate("btn.background");
        _lblLog.Text = Localizer.Translate("lbl.commLog");
        RelabelItems(ColorList);
        RelabelItems(BackgroundList);
    }

    /// <summary>Localizer.Item 목록은 다시 넣어야 새 언어로 그려짐.</summary>
    internal static void RelabelItems(ComboBox list)
    {
        int sel = list.SelectedIndex;
        var items = list.Items.Cast<object>().ToArray();
        list.Items.Clear();
        list.Items.AddRange(items);
        list.SelectedIndex = sel;
    }

    public void SetScreenSize(int width, int height)
    {
        ScreenSize = new Size(width, height);
        ScreenSizeChanged?.Invoke();
    }

    private void ResetPackets()
    {
        for (int i = 0; i < PacketBoxes.Count; i++) PacketBoxes[i].Text = ExamplePackets[i];
    }

    public void AddLog(string line)
    {
        Log.Items.Add($"[{DateTime.Now:HH:mm:ss}] {line}");
        Log.TopIndex = Math.Max(0, Log.Items.Count - 1);
    }

    /// <summary>한 칸에 여러 #{...}# 패킷이 있으면 차례로 보냄.</summary>
    private void SendText(string text)
    {
        PacketSent?.Invoke(text);
        foreach (var p in SplitPackets(text)) Transmit(p);
    }

    internal static List<string> SplitPackets(string text)
    {
        var packets = Regex.Matches(text, @"#\{.*?\}#").Cast<Match>().Select(m => m.Value).ToList();
        if (packets.Count == 0) packets.Add(text.Trim());
        return packets;
    }

    /// <summary>
    /// 패킷 하나를 보내고 응답을 로그에 남김 (응답 없으면 ""). 연결이 끊어졌으면 한 번 다시 연결하고 재송신.
    /// </summary>
    public string? SendPacket(string packet)
    {
        PacketSent?.Invoke(packet);
        return Transmit(packet);
    }

    private string? Transmit(string packet)
    {
        if (!Link.IsOpen)
        {
            AddLog(Localizer.Translate("log.notConnected"));
            return null;
        }
        AddLog(">> " + packet);
        string reply;
        try { reply = Link.Send(packet); }
        catch (IOException)
        {
            AddLog(Localizer.Translate("conn.reconnDetect"));
            try { Link.Reopen(); }
            catch (Exception)
            {
                AddLog(Localizer.Translate("conn.reconnFail"));
                return null;
            }
            AddLog(Localizer.Translate("conn.reconnDone"));
            try { reply = Link.Send(packet); }
            catch (IOException)
            {
                AddLog(Localizer.Translate("conn.reconnResendFail"));
                return null;
            }
        }
        if (reply.Length > 0) AddLog("<< " + reply);
        return reply;
    }

    private void OpenGuide()
    {
        try { Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "README.md")) { UseShellExecute = true }); }
        catch (Exception) { MessageBox.Show(Localizer.Translate("err.linkOpen"), Localizer.Translate("error"), MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    /// <summary>시뮬레이터 옆의 프로그램 실행 (경로는 exe 기준 상대 경로).</summary>
    internal static void StartBeside(string relativePath, string missingKey = "err.exeNotFound", string failKey = "err.cannotRun")
    {
        string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, relativePath);
        if (!File.Exists(path))
        {
            MessageBox.Show(Localizer.Translate(missingKey) + "\n" + path, Localizer.Translate("error"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        try { Process.Start(new ProcessStartInfo(path) { WorkingDirectory = Path.GetDirectoryName(path)!, UseShellExecute = false }); }
        catch (Exception ex) { MessageBox.Show(Localizer.Translate(failKey) + "\n" + ex.Message, Localizer.Translate("error"), MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }
}
