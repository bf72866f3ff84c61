/*
 * A dialog for LED panel size, panel count, connectors, boards, colour depth and scan pattern. Row
 * places each labelled line of controls. Apply turns the choices into counts of 16-pixel modules
 * and resizes the preview through MainForm.SetScreenSize. It sends a BuildScreenConfig packet only
 * when the link is open.
 */
namespace GD500Simulator;

/// <summary>
/// 화면 설정 창: 패널 크기·배열·커넥터·보드·색상·스캔을 골라 BuildScreenConfig를 보내고 미리보기 크기를 바꿈.
/// </summary>
internal class ScreenSettingsForm : LocalizedForm
{
    /// <summary>
    /// The chosen text is passed unchanged to BuildScreenConfig as the scan setting.
    /// </summary>
    private static readonly string[] ScanPatterns = { "32(A)", "16(A)", "16(B)", "8(A)", "8(B)", "4(A)", "4(B)", "4(C)" };
    /// <summary>
    /// The chosen text is stored in Mina2FontRenderer.ColorMode and also sent in the screen config
    /// packet.
    /// </summary>
    private static readonly string[] ColorModes = { "12BPP(4096Color)", "6BPP(64Color)", "3BPP(8Color)" };

    private readonly MainForm _main;
    private readonly Label _lblSingle = new(), _lblArray = new(), _lblConn = new(), _lblBoard = new(), _lblColor = new(), _lblScan = new();
    private readonly Label[] _lblHoriz = { new(), new() }, _lblVert = { new(), new() }, _lblUnit = { new(), new(), new(), new() };
    /// <summary>
    /// Increment only sets the arrow step, so typed values need not be multiples of 16. DoApply
    /// divides by 16 and drops the remainder: 70 becomes 4 modules, which is 64 pixels.
    /// </summary>
    internal readonly NumericUpDown PanelW = new() { Minimum = 16, Maximum = 512, Increment = 16, Value = 64 };
    internal readonly NumericUpDown PanelH = new() { Minimum = 16, Maximum = 512, Increment = 16, Value = 32 };
    internal readonly NumericUpDown Across = new() { Minimum = 1, Maximum = 32, Value = 2 };
    internal readonly NumericUpDown Down = new() { Minimum = 1, Maximum = 32, Value = 1 };
    internal readonly ComboBox Connectors = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    internal readonly ComboBox Boards = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    internal readonly ComboBox Colors = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    internal readonly ComboBox Scan = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    internal readonly Button Apply = new();
    private readonly Button _btnClose = new();

    public ScreenSettingsForm(MainForm main)
    {
        _main = main;
        ClientSize = new Size(450, 300);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        Font = main.Font;

        Row(0, _lblSingle, _lblHoriz[0], PanelW, _lblUnit[0], _lblVert[0], PanelH, _lblUnit[1]);
        Row(1, _lblArray, _lblHoriz[1], Across, _lblUnit[2], _lblVert[1], Down, _lblUnit[3]);
        Row(2, _lblConn, Connectors);
        Row(3, _lblBoard, Boards);
        Row(4, _lblColor, Colors);
        Row(5, _lblScan, Scan);
        // DoApply sends each item's Value (its first argument), not its translated label.
        Connectors.Items.AddRange(new object[] { new Localizer.Item("1개(기본)", "conn.1default"), new Localizer.Item("2개", "conn.2") });
        Boards.Items.AddRange(new object[] { new Localizer.Item("1", "board.1default"), new Localizer.Item("2", "board.2stacked") });
        Colors.Items.AddRange(ColorModes);
        Scan.Items.AddRange(ScanPatterns);
        Connectors.SelectedIndex = Boards.SelectedIndex = 0;
        // Preselects the colour mode already in use, or the first mode when none is set yet.
        Colors.SelectedItem = string.IsNullOrEmpty(Mina2FontRenderer.ColorMode) ? ColorModes[0] : Mina2FontRenderer.ColorMode;
        Scan.SelectedIndex = 0;

        Apply.SetBounds(260, 260, 85, 30);
        _btnClose.SetBounds(355, 260, 85, 30);
        Controls.AddRange(new Control[] { Apply, _btnClose });
        Apply.Click += (s, e) => DoApply();
        _btnClose.Click += (s, e) => Close();

        ApplyTexts();
    }

    private void Row(int row, Label title, params Control[] rest)
    {
        // Rows are 40 pixels apart, starting at 12. Labels sit 3 pixels lower so their text lines
        // up with the input boxes.
        int y = 12 + row * 40;
        title.SetBounds(10, y + 3, 120, 20);
        Controls.Add(title);
        int x = 135;
        foreach (var c in rest)
        {
            // Width depends on the control type, and each control is placed 3 pixels after the
            // previous one.
            int w = c is NumericUpDown ? 55 : c is ComboBox ? 150 : 45;
            c.SetBounds(x, c is Label ? y + 3 : y, w, c is Label ? 20 : 24);
            Controls.Add(c);
            x += w + 3;
        }
    }

    /// <summary>
    /// 모듈(16픽셀) 단위로 패널과 전체 크기를 보냄. 상하 2보드는 높이 2배. 미연결이면 미리보기만 바꿈.
    /// </summary>
    internal void DoApply()
    {
        // For 64×32 panels, two across, one down and one board, the modules are 4×2, the total is
        // 8×2 and the preview is 128×32. With stacked boards (index 1), totalH doubles to 4,
        // giving 128×64.
        int singleW = (int)PanelW.Value / 16, singleH = (int)PanelH.Value / 16;
        int totalW = singleW * (int)Across.Value;
        int totalH = singleH * (int)Down.Value * (Boards.SelectedIndex == 1 ? 2 : 1);
        // The colour mode and the preview size are updated even without a connection.
        Mina2FontRenderer.ColorMode = Colors.Text;
        _main.SetScreenSize(totalW * 16, totalH * 16);
        // Without an open link, only the preview changes, and the log records that nothing was
        // sent.
        if (!_main.Link.IsOpen)
        {
            _main.AddLog(Localizer.Translate("screen.notConnPreview"));
            return;
        }
        _main.SendPacket(PacketBuilder.BuildScreenConfig(singleW, singleH, totalW, totalH, Colors.Text, Scan.Text,
            ((Localizer.Item)Connectors.SelectedItem).Value));
    }

    protected override void ApplyTexts()
    {
        Text = Localizer.Translate("screen.title");
        _lblSingle.Text = Localizer.Translate("screen.singlePanel");
        _lblArray.Text = Localizer.Translate("screen.arrayPanel");
        foreach (var l in _lblHoriz) l.Text = Localizer.Translate("screen.horiz");
        foreach (var l in _lblVert) l.Text = Localizer.Translate("screen.vert");
        _lblUnit[0].Text = _lblUnit[1].Text = Localizer.Translate("screen.pixelUnit");
        _lblUnit[2].Text = _lblUnit[3].Text = Localizer.Translate("screen.countUnit");
        _lblConn.Text = Localizer.Translate("screen.connector");
        _lblBoard.Text = Localizer.Translate("screen.board");
        _lblColor.Text = Localizer.Translate("screen.color");
        _lblScan.Text = Localizer.Translate("screen.scan");
        Apply.Text = Localizer.Translate("apply");
        _btnClose.Text = Localizer.Translate("close");
        // The Colors and Scan entries are plain strings with no translation key, so only these two
        // combos are relabelled.
        MainForm.RelabelItems(Connectors);
        MainForm.RelabelItems(Boards);
    }
}
