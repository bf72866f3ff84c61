/*
 * Builds a WinForms window that searches the LAN for devices through a `DeviceScanner` bound to a
 * chosen local IPv4 address, lists them, and edits their network and serial parameters. Search
 * clears the list and calls `SearchAsync`. Scanner events are marshalled onto the UI thread:
 * `DeviceFound` adds a row with a "..." placeholder, and `ParametersLoaded` fills in its IP.
 * Selecting a row copies the device's page-0 data into the fields, and Apply turns the fields back
 * into `NT1Parameters`, writes them, reboots the device and re-searches. Factory reset follows the
 * same reboot, wait and re-search sequence. The `_busy` flag and `_selectedDevice` are shared by
 * all of these handlers and gate which actions may run.
 */
using SelmeTor.Models;
using SelmeTor.Protocol;

namespace SelmeTor;

public class MainForm : Form
{
    // ── 색상 팔레트 ──────────────────────────────────────────────────────
    private static readonly Color C_ACCENT       = Color.FromArgb(30, 80, 160);    // 강한 진파란색
    private static readonly Color C_PANEL_BG     = Color.FromArgb(18, 50,  110);    // 진남색 (구분선)
    private static readonly Color C_TOOLBAR_BG   = Color.FromArgb(218, 228, 242);   // 연파란색 (툴바/상태바)
    private static readonly Color C_BTN_APPLY    = Color.FromArgb(0, 140,  65);     // 녹색
    private static readonly Color C_BTN_RESET    = Color.FromArgb(185, 10, 10);     // 진빨간색
    // 메모 저장 경로 (exe 옆)
    private static readonly string MEMO_FILE = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "zendalix_memo.txt");

    // ── 상수 ────────────────────────────────────────────────────────────
    private const string APP_TITLE            = "GD500 NET TOOL (v1.0)";
    /// <summary>
    /// Pixel heights for the layout rows. `BuildRightPanel` sums its fixed rows as 394 + 2 + 38 +
    /// 190 = 624 px, and `MakeParamTable` uses the section and parameter row heights for every tab
    /// grid.
    /// </summary>
    private const int    TOOLBAR_HEIGHT       = 38;
    private const int    STATUSBAR_HEIGHT     = 24;
    private const int    BUTTONBAR_ROW_HEIGHT = 38;
    private const int    BUTTONBAR_MIN_HEIGHT = 32;
    private const int    PARAM_BOTTOM_GAP     = 2;
    private const int    PARAM_ROW_HEIGHT     = 34;
    private const int    SECTION_ROW_HEIGHT   = 28;
    private const int    MEMO_ROW_HEIGHT      = 190;

    // ── 필드 ────────────────────────────────────────────────────────────
    private        NT1Device?           _selectedDevice;
    /// <summary>
    /// Control fields are assigned in `BuildUI` and its helpers, so the null-forgiving initialisers
    /// only hold until the constructor's first call finishes.
    /// </summary>
    private        ListView             _listDevices = null!;
    private        RichTextBox          _txtLog = null!;
    private        Button               _btnSearch = null!;
    private        ComboBox             _cmbBindIP = null!;
    private        TabControl           _tabs = null!;
    private        Button               _btnSave = null!;
    private        Button               _btnApply = null!;
    private        Button               _btnRestore = null!;
    private        ProgressBar          _progressBar = null!;
    private        Label                _lblStatus = null!;
    private        TextBox              _txtMemo = null!;

    // Network tab
    private ComboBox _cmbDhcp = null!;
    /// <summary>
    /// The network-tab inputs are created inside `BuildNetworkTab`; `PopulateFields`,
    /// `ApplyParams`, `CollectParams` and `ClearFields` all read or write them by field.
    /// </summary>
    private TextBox  _txtLocalIP = null!, _txtGateway = null!;
    private TextBox  _txtMask = null!, _txtDns = null!;
    private TextBox  _txtRemoteIP = null!;
    private TextBox  _txtLocalPort = null!, _txtRemotePort = null!;
    private ComboBox _cmbNetMode = null!;
    private TextBox  _txtWebPort = null!, _txtUsername = null!, _txtPassword = null!;

    // Serial tab
    private TextBox  _txtSerial = null!;
    private ComboBox _cmbBaud = null!, _cmbDataBits = null!;
    private ComboBox _cmbStopBits = null!, _cmbParity = null!, _cmbFlow = null!;

    /// <summary>
    /// Single scanner instance for the form's lifetime; its events are subscribed in the
    /// constructor and it is disposed in `OnFormClosing`.
    /// </summary>
    private readonly DeviceScanner _scanner = new();
    /// <summary>
    /// True while a search, apply or reset is running. `DoSearch` and `DoApply` return early when
    /// it is set, and `SetBusy` keeps it in step with the enabled state of the three action
    /// buttons.
    /// </summary>
    private bool _busy;

    // ── UI 생성 ──────────────────────────────────────────────────────────
    public MainForm()
    {
        // `BuildUI` must run first: the memo load and the event lambdas below use controls that it
        // creates.
        BuildUI();
        try
        {
            // `BuildUI` has already attached the memo's `TextChanged` save handler, so loading the
            // text here writes the same contents straight back to the file; read failures are
            // swallowed and the memo stays empty.
            if (File.Exists(MEMO_FILE)) _txtMemo.Text = File.ReadAllText(MEMO_FILE);
        }
        catch { }
        // Scanner events may be raised off the UI thread, so each handler is wrapped in `Invoke`,
        // which runs it synchronously on the form's thread before the scanner continues.
        _scanner.DeviceFound    += d => Invoke(() => OnDeviceFound(d));
        _scanner.ParametersLoaded += d => Invoke(() => OnParametersLoaded(d));
        _scanner.LogMessage     += m => Invoke(() => AppendLog(m));
        // `WriteProgress` reports (current, total); the current count drives the progress bar,
        // whose `Maximum` `DoApply` sets to 6 before writing.
        _scanner.WriteProgress  += (c, t) => Invoke(() => { _progressBar.Value = c; SetStatus($"Saving page {c}/{t}...");    });
    }

    private void BuildUI()
    {
        // Layout is suspended while the whole control tree is built and resumed at the end, so
        // docking is calculated once instead of after every `Add`.
        SuspendLayout();
        // 더블 버퍼링 — 흰 줄 잔상 완전 제거
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint |
                 ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        UpdateStyles();
        AutoScaleMode = AutoScaleMode.Dpi;
        Text          = APP_TITLE;
        // The window asks for 760×760 shrunk to the primary screen's work area less 20 px, but the
        // 760×660 `MinimumSize` set next still wins on small screens.
        var workArea  = Screen.PrimaryScreen!.WorkingArea;
        Size          = new Size(Math.Min(760, workArea.Width - 20), Math.Min(760, workArea.Height - 20));
        MinimumSize   = new Size(760, 660);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor     = C_PANEL_BG;
        Font          = new Font("맑은 고딕", 9f);

        // ── 1) 툴바 ────────────────────────────────────────────────────
        var toolbar = new Panel
        {
            Dock      = DockStyle.Top,
            Height    = TOOLBAR_HEIGHT,
            BackColor = C_TOOLBAR_BG,
        };
        // Draws a 1 px separator along the toolbar's bottom edge; the status bar and button bar
        // draw the same line along their top edges.
        toolbar.Paint += (s, e) =>
        {
            using var pen = new Pen(Color.FromArgb(190, 205, 230));
            e.Graphics.DrawLine(pen, 0, toolbar.Height - 1, toolbar.Width, toolbar.Height - 1);
        };
        var lblBind = new Label
        {
            Text      = "My PC IP:", AutoSize = true,
            ForeColor = Color.FromArgb(50, 60, 90),
            Font = new Font("맑은 고딕", 9f),
            Location = new Point(10, 11),
        };
        _cmbBindIP = new ComboBox
        {
            Location = new Point(70, 8), Width = 140, Height = STATUSBAR_HEIGHT,
            DropDownStyle = ComboBoxStyle.DropDownList,
            Font = new Font("맑은 고딕", 9f),
            BackColor = Color.White, FlatStyle = FlatStyle.Flat,
        };
        // Lists the IPv4 unicast addresses of every interface that is up and not loopback; the
        // chosen one becomes the bind address for searches.
        foreach (var ip in System.Net.NetworkInformation.NetworkInterface
            .GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up
                     && n.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            .Select(a => a.Address.ToString()))
            _cmbBindIP.Items.Add(ip);
        if (_cmbBindIP.Items.Count > 0) _cmbBindIP.SelectedIndex = 0;

        _btnSearch = MakeBtn("🔍  Search", 220, 6, 100, 26, C_ACCENT);
        _btnSearch.Font = new Font("맑은 고딕", 9f, FontStyle.Bold);
        // The click lambda awaits `DoSearch`; a second click while busy is ignored by the `_busy`
        // check inside.
        _btnSearch.Click += async (s, e) => await DoSearch();

        toolbar.Controls.AddRange([lblBind, _cmbBindIP, _btnSearch]);

        // ── 2) 하단 상태바 ─────────────────────────────────────────────
        var statusBar = new Panel
        {
            Dock    = DockStyle.Bottom,
            Height  = STATUSBAR_HEIGHT,
            BackColor = C_TOOLBAR_BG,
        };
        statusBar.Paint += (s, e) =>
        {
            using var pen = new Pen(Color.FromArgb(190, 205, 230));
            e.Graphics.DrawLine(pen, 0, 0, statusBar.Width, 0);
        };
        _lblStatus = new Label
        {
            Text = "Ready", AutoSize = true, Location = new Point(8, 4),
            ForeColor = Color.FromArgb(50, 60, 90),
            Font = new Font("맑은 고딕", 8.5f),
        };
        // The progress bar stays hidden except during the write phase of `DoApply`.
        _progressBar = new ProgressBar { Size = new Size(150, 14), Visible = false, Style = ProgressBarStyle.Continuous };

        // 담당자 연락처 (오른쪽 하단)
        var lblContact = new Label
        {
            Text = "Tel: 02-555-0100  |  www.vendor.example",
            ForeColor = Color.FromArgb(100, 120, 150), BackColor = Color.Transparent,
            Font = new Font("맑은 고딕", 8f), AutoSize = true,
        };
        statusBar.Controls.AddRange([_lblStatus, _progressBar, lblContact]);
        // Keeps the contact label right-aligned with an 8 px margin and places the progress bar
        // just left of it whenever the status bar width changes.
        statusBar.Resize += (s, e) =>
        {
            lblContact.Location  = new Point(statusBar.Width - lblContact.Width - 8, 4);
            _progressBar.Location = new Point(statusBar.Width - _progressBar.Width - lblContact.Width - 16, 4);
        };

        // ── 3) 메인 좌우 스플릿 ─────────────────────────────────────────
        _splitMain = new SplitContainer
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(195, 210, 232),
            SplitterWidth = 6
        };

        // The left half holds the device list and the log, and the right half holds the parameter
        // tabs, the buttons and the memo.
        BuildLeftPanel(_splitMain.Panel1);
        BuildRightPanel(_splitMain.Panel2);

        // The fill-docked split is added first and the top and bottom bars last; WinForms docks
        // later-added controls first, so the bars claim their edges and the split gets the
        // remaining space.
        Controls.Add(_splitMain);
        Controls.Add(statusBar);
        Controls.Add(toolbar);

        // Splitter minimums and distances are applied once the form is shown and has its real
        // size, because `SplitContainer` throws when they do not fit the current size; each catch
        // keeps the defaults in that case.
        Shown += (s, e) =>
        {
            try
            {
                _splitMain.Panel1MinSize = 280;
                _splitMain.Panel2MinSize = 360;
                int totalW = _splitMain.ClientSize.Width;
                // Left width is 42% of the total clamped to 280–320; e.g. a 700 px split gives
                // 294, and an 800 px split gives 336, capped to 320.
                _splitMain.SplitterDistance = Math.Max(280, Math.Min(320, (int)(totalW * 0.42f)));
            }
            catch { }
            try
            {
                _splitLeft.Panel1MinSize = 140;
                _splitLeft.Panel2MinSize = 120;
                int totalH  = _splitLeft.ClientSize.Height;
                // Device list height is 240 capped at total−140 and floored at 210; e.g. a 500 px
                // panel gives 240, and a 300 px panel gives min(160, 240) = 160, raised to 210.
                _splitLeft.SplitterDistance = Math.Max(210, Math.Min(totalH - 140, 240));
            }
            catch { }
            ResizeDeviceListColumns();
        };
        // The column widths are recalculated on form resize, on list resize, on first show and
        // after each new device row.
        Resize += (s, e) => ResizeDeviceListColumns();

        ResumeLayout();
    }

    private SplitContainer _splitMain = null!;
    private SplitContainer _splitLeft = null!;

    // ── 좌측 패널 ────────────────────────────────────────────────────────
    private void BuildLeftPanel(SplitterPanel panel)
    {
        panel.Padding    = new Padding(8, 8, 4, 8);
        panel.BackColor  = Color.Transparent;

        // Splits the left side vertically, with the device list above the log; `SplitterWidth`
        // plus the panel background colour shows as a dark divider between them.
        _splitLeft       = new SplitContainer
        {
            Dock          = DockStyle.Fill,
            Orientation   = Orientation.Horizontal,
            SplitterWidth = 8,
            BackColor     = C_PANEL_BG
        };

        // 장비 목록 (상단)
        _listDevices = new ListView
        {
            Dock     = DockStyle.Fill,
            View     = View.Details,
            FullRowSelect = true,
            GridLines = true,
            BorderStyle = BorderStyle.None,
            BackColor = Color.White,
            Font      = new Font("맑은 고딕", 9.5f),
            HideSelection = false,
            OwnerDraw = true,
        };
        _listDevices.Columns.Add("MAC Address", 150);
        _listDevices.Columns.Add("Local IP",    130);
        _listDevices.Resize += (s, e) => ResizeDeviceListColumns();
        // 선택 변경 시 오른쪽 탭 갱신
        _listDevices.SelectedIndexChanged += (s, e) =>
        {
            // Only a row whose `Tag` holds an `NT1Device` changes the selection; deselecting
            // everything leaves `_selectedDevice` and the fields as they were.
            if (_listDevices.SelectedItems.Count > 0 &&
                _listDevices.SelectedItems[0].Tag is NT1Device dev)
            {
                _selectedDevice = dev;
                // A device whose parameters have not arrived yet clears the fields, so they never
                // show values left over from the previously selected device.
                if (dev.IsParametersLoaded) PopulateFields(dev); else ClearFields();
            }
        };

        // 헤더 OwnerDraw
        _listDevices.DrawColumnHeader += (s, e) =>
        {
            var g = e.Graphics;
            var r = e.Bounds;
            // With `OwnerDraw` on, the header is painted as a vertical blue gradient with a darker
            // line on each column's right edge and white bold text inset 6 px.
            using var hbrush = new System.Drawing.Drawing2D.LinearGradientBrush(
                r, Color.FromArgb(52, 100, 175), Color.FromArgb(38, 82, 150),
                System.Drawing.Drawing2D.LinearGradientMode.Vertical);
            g.FillRectangle(hbrush, r);
            using var sepPen = new Pen(Color.FromArgb(30, 60, 130));
            g.DrawLine(sepPen, r.Right - 1, r.Top, r.Right - 1, r.Bottom);
            using var headerFont = new Font("맑은 고딕", 8.8f, FontStyle.Bold);
            TextRenderer.DrawText(g, e.Header!.Text,
                headerFont, new Rectangle(r.X + 6, r.Y, r.Width - 6, r.Height),
                Color.White, TextFormatFlags.VerticalCenter);
        };

        // 아이템: 선택 행 강조, 홀수/짝수 교번
        _listDevices.DrawItem    += (s, e) => e.DrawDefault = true;
        // Each cell is painted by hand: the selected row gets a light blue fill, other rows
        // alternate white and pale blue by index parity, and the text is drawn single-line, inset
        // 4 px.
        _listDevices.DrawSubItem += (s, e) =>
        {
            bool sel    = e.Item?.Selected ?? false;
            // Index parity gives the zebra striping; e.g. rows 0 and 2 are white and row 1 is the
            // pale tint.
            bool isEven = e.ItemIndex % 2 == 0;
            Color bg    = sel    ? Color.FromArgb(225, 236, 252) :
                          isEven ? Color.White : Color.FromArgb(245, 248, 253);
            Color fg    = sel    ? Color.FromArgb(25, 45, 90) : Color.FromArgb(30, 30, 50);

            using var bBrush = new SolidBrush(bg);
            e.Graphics.FillRectangle(bBrush, e.Bounds);

            // Column 1 (Local IP) is drawn bold in its own blue unless the row is selected. Only
            // that bold `Font` is newly created per cell, so only it is disposed at the end;
            // column 0 borrows the list's font.
            var isBold  = e.ColumnIndex == 1;
            var font    = isBold
                ? new Font(_listDevices.Font, FontStyle.Bold)
                : _listDevices.Font;
            // Local IP는 파란 진하게
            var fg2 = (e.ColumnIndex == 1 && !sel)
                ? Color.FromArgb(20, 60, 140) : fg;
            var txtRect = new Rectangle(e.Bounds.X + 4, e.Bounds.Y,
                                        e.Bounds.Width - 4, e.Bounds.Height);
            TextRenderer.DrawText(e.Graphics, e.SubItem?.Text ?? "",
                font, txtRect, fg2, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.Left);
            if (e.ColumnIndex == 1) font.Dispose();
        };

        var plDev = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle,
            Padding = new Padding(0)
        };
        plDev.Controls.Add(_listDevices);
        // The section label is added after the list; with the list docked Fill and the label
        // docked Top, this order lets the label take the top strip and the list the rest.
        plDev.Controls.Add(SectionLabel("Device List", DockStyle.Top));

        _txtLog = new RichTextBox
        {
            Dock      = DockStyle.Fill,
            ReadOnly  = true,
            BackColor = Color.FromArgb(22, 28, 38),
            ForeColor = Color.FromArgb(0, 230, 90),
            Font      = new Font("Consolas", 8.8f),
            BorderStyle = BorderStyle.None,
            Padding   = new Padding(6),
        };
        var plLog = new Panel
        {
            Dock      = DockStyle.Fill,
            BackColor = Color.FromArgb(22, 28, 38),
            BorderStyle = BorderStyle.FixedSingle,
            Padding   = new Padding(0),
        };
        plLog.Controls.Add(_txtLog);
        plLog.Controls.Add(SectionLabel("Log", DockStyle.Top));

        _splitLeft.Panel1.BackColor = C_PANEL_BG;
        _splitLeft.Panel2.BackColor = C_PANEL_BG;
        _splitLeft.Panel1.Controls.Add(plDev);
        _splitLeft.Panel2.Controls.Add(plLog);
        panel.Controls.Add(_splitLeft);
    }

    // ── 우측 패널 ────────────────────────────────────────────────────────
    // 행 높이: 파라미터 394px, 구분 2px, 버튼바 38px, 메모 190px
    private void BuildRightPanel(SplitterPanel panel)
    {
        panel.Padding   = new Padding(4, 8, 8, 8);
        panel.BackColor = Color.Transparent;

        var layout = new TableLayoutPanel
        {
            Dock        = DockStyle.Fill,
            RowCount    = 4, ColumnCount = 1,
            BackColor   = Color.Transparent,
            Padding     = new Padding(0),
            Margin      = new Padding(0),
        };
        // 행0: 파라미터섹션(탭+패널) = 394 고정
        // 행1: 탭 하단 구분선 = 2 고정
        // 행2: 버튼바 = 38 고정
        // 행3: 메모 = 190 고정
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 394f));
        // Every right-side row has a fixed height, so extra window height leaves empty space below
        // the memo rather than stretching a row.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, PARAM_BOTTOM_GAP));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, BUTTONBAR_ROW_HEIGHT));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, MEMO_ROW_HEIGHT));

        // 탭 — 사각형 파란 상단 선
        _tabs = new TabControl
        {
            Dock     = DockStyle.Fill,
            Font     = new Font("맑은 고딕", 9.2f),
            BackColor = Color.White,
            DrawMode  = TabDrawMode.OwnerDrawFixed,
            SizeMode  = TabSizeMode.Fixed,
            ItemSize  = new Size(150, 30),
        };
        // Tabs are owner-drawn at a fixed 150×30 size by `DrawTabs`; both tab pages are built
        // here, which also creates all the parameter input fields.
        _tabs.DrawItem += DrawTabs;
        _tabs.TabPages.Add(BuildNetworkTab());
        _tabs.TabPages.Add(BuildSerialTab());

        var plParam = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle,
            Padding = new Padding(6), Margin = new Padding(0),
        };
        // 탭을 패널에 직접 붙임
        plParam.Controls.Add(_tabs);

        // ── 버튼바 — 행 38px, 버튼 26px ───────────────────────────────
        var btnBar = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1,   // 38px
            BackColor = C_TOOLBAR_BG,
            Padding = new Padding(8, 2, 8, 2), Margin = new Padding(0),
        };
        // MinimumSize 설정 — 최소 32px 높이 유지
        btnBar.MinimumSize = new Size(0, BUTTONBAR_MIN_HEIGHT);
        // The first column takes all spare width, pushing the two auto-sized button columns to the
        // right-hand end of the bar.
        btnBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        btnBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        btnBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        btnBar.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        btnBar.Paint += (s2, e2) =>
        {
            using var p = new Pen(Color.FromArgb(190, 205, 230));
            e2.Graphics.DrawLine(p, 0, 0, btnBar.Width, 0);
        };
        // This button is created with no text or size and hidden; only Apply and Factory reset are
        // placed in the bar.
        _btnSave    = MakeBtn("", 0, 0, 0, 0,
                              C_BTN_APPLY);
        _btnApply   = MakeBtn("✔  Apply", 0, 0, 110, 26, C_BTN_APPLY);
        _btnRestore  = MakeBtn("⟲  Factory reset", 0, 0, 130, 26, C_BTN_RESET);
        _btnApply.Font   = new Font("맑은 고딕", 10f, FontStyle.Bold);
        _btnRestore.Font  = new Font("맑은 고딕", 10f, FontStyle.Bold);
        _btnSave.Visible  = false;
        // `Anchor` None centres each fixed 110 or 130 × 26 button inside its table cell instead of
        // stretching it.
        _btnApply.Anchor = AnchorStyles.None;
        _btnRestore.Anchor = AnchorStyles.None;

        // Apply awaits `DoApply`, while Restore calls the `async void` `DoRestore`, which handles
        // its own errors step by step.
        _btnApply.Click  += async (s, e) => await DoApply();
        _btnRestore.Click += (s, e) => DoRestore();

        btnBar.Controls.Add(_btnApply,  1, 0);
        btnBar.Controls.Add(_btnRestore, 2, 0);

        // 간단 Memo
        var plMemo = new Panel
        {
            Dock = DockStyle.Fill, Padding = new Padding(0),
            BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle,
            Margin = new Padding(0),
        };
        // The memo is free text kept in a file beside the executable, loaded in the constructor.
        _txtMemo = new TextBox
        {
            Dock = DockStyle.Fill, Multiline = true,
            ScrollBars = ScrollBars.Vertical, WordWrap = true,
            Font = new Font("맑은 고딕", 9.5f), BackColor = Color.FromArgb(255, 255, 224),
            BorderStyle = BorderStyle.None, Margin = new Padding(0),
        };
        // 메모 저장/불러오기 — exe 경로에 zendalix_memo.txt
        _txtMemo.TextChanged += (s, e) =>
        {
            // Every keystroke rewrites the whole memo file; write errors are ignored so typing is
            // never interrupted.
            try { File.WriteAllText(MEMO_FILE, _txtMemo.Text); } catch { }
        };
        var plMemoPad = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8, 6, 8, 8),
                                    BackColor = Color.FromArgb(255, 255, 224) };
        plMemoPad.Controls.Add(_txtMemo);
        plMemo.Controls.Add(plMemoPad);
        plMemo.Controls.Add(SectionLabel("Memo", DockStyle.Top));

        // 레이아웃 행
        layout.Controls.Add(plParam,                                0, 0);   // 파라미터(탭+패널) 394px
        layout.Controls.Add(new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent, Margin = new Padding(0) }, 0, 1); // 탭 하단 구분선 2px
        layout.Controls.Add(btnBar,                                 0, 2); // 버튼 38px
        layout.Controls.Add(plMemo,                                 0, 3); // 메모 190px
        panel.Controls.Add(layout);
    }

    private TabPage BuildNetworkTab()
    {
        var tp = new TabPage("Network Parameter") { Padding = new Padding(0),
                                                     BackColor = Color.FromArgb(248, 250, 254) };

        // cols=4, rows=7 → 행1~6 파라미터
        var t = MakeParamTable(4, 7);

        // The serial-number box is read-only and only filled from the device by `PopulateFields`;
        // it is created here but not placed in this tab's grid.
        _txtSerial = Txt(ro: true);
        _txtWebPort = Txt();
        _txtDns    = Txt(); _txtDns.Text = "8.8.8.8";
        // `Cmb` preselects index 0, so DHCP starts as "Disable" and the network mode as "TCP
        // server" until a device is loaded.
        _cmbDhcp = Cmb(["Disable", "Enable"]);

        //  행1: DHCP: [라벨|값]
        AddRow(t, 1, "DHCP",     _cmbDhcp,  "",         new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent });

        _txtUsername = Txt();  _txtPassword = Txt();
        _txtPassword.UseSystemPasswordChar = true;
        //  행2 Username /  Password(*)
        AddRow(t, 2, "Username",      _txtUsername, "UserPassword",  _txtPassword);

        _txtGateway = Txt(); _txtMask = Txt();
        //  행3: Gateway / Mask
        AddRowBold(t, 3, "Gateway",  _txtGateway, "Mask", _txtMask);

        _txtLocalIP = Txt(); _txtLocalPort = Txt();
        //  행4: Local IP / Local port
        AddRowBold(t, 4, "Local IP", _txtLocalIP,  "Local port", _txtLocalPort);

        _cmbNetMode = Cmb(["TCP server", "TCP client"]);
        // Switching mode re-evaluates which remote fields are editable; it is attached before the
        // remote boxes exist, and `UpdateRemoteFieldsState` guards against that.
        _cmbNetMode.SelectedIndexChanged += (s, e) => UpdateRemoteFieldsState();
        //  행5: Network mode (열0+1 하나, 열2+3 비움)
        AddRow(t, 5, "Network mode", _cmbNetMode, "",
               new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent });

        _txtRemoteIP = Txt(); _txtRemotePort = Txt();
        //  행6: Remote IP
        AddRow(t, 6, "Remote IP",    _txtRemoteIP,  "Remote port",  _txtRemotePort);

        tp.Controls.Add(t);
        return tp;
    }

    private TabPage BuildSerialTab()
    {
        var tp = new TabPage("Serial Parameter") { Padding = new Padding(0),
                                                   BackColor = Color.FromArgb(248, 250, 254) };
        // cols=4, rows=4 → 행1~3 파라미터
        var t = MakeParamTable(4, 4);

        _cmbBaud = Cmb(["1200","2400","4800","9600","14400",
                         "19200","38400","57600","115200","230400"]);
        // Preselects 115200 by item text; `ApplyParams` later selects by the device's value, and a
        // value missing from this list leaves the previous selection in place.
        _cmbBaud.SelectedItem = "115200";

        // 행1: BaudRate (2열만, 나머지 비움)
        AddRow(t, 1, "Baud rate",   _cmbBaud,    "",
               new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent });

        _cmbDataBits = Cmb(["5","6","7","8"]); _cmbDataBits.SelectedItem = "8";
        _cmbStopBits = Cmb(["1","2"]);         _cmbStopBits.SelectedIndex = 0;

        // 행2: 데이터 비트 / 정지 비트
        AddRow(t, 2, "Databits",    _cmbDataBits, "Stopbits",    _cmbStopBits);

        _cmbParity   = Cmb(["NONE","ODD","EVEN","MARK","SPACE"]);
        _cmbFlow     = Cmb(["NONE","CTS/RTS","DSR/DTR","XON/XOFF"]);

        // 행3: Parity / Flow control
        AddRow(t, 3, "Parity",      _cmbParity,   "Flow control", _cmbFlow);

        tp.Controls.Add(t);
        return tp;
    }

    private async Task DoSearch()
    {
        // A second search while another operation runs is dropped silently.
        if (_busy) return;
        SetBusy(true, "Searching...");
        // The list, the fields and the selection are reset before scanning, so results from an
        // earlier search cannot be edited against a device that may have gone.
        _listDevices.Items.Clear();
        ClearFields();
        _selectedDevice = null;
        // Any exception from the scan is logged, and `finally` always re-enables the buttons.
        try   { var bindIp = _cmbBindIP.SelectedItem?.ToString() ?? "0.0.0.0"; await _scanner.SearchAsync(bindIp); }
        catch (Exception ex) { AppendLog("Error: " + ex.Message); }
        finally              { SetBusy(false, "Done"); }
    }

    private async Task DoApply()
    {
        // Apply needs a selected device and an idle form; otherwise the click does nothing.
        if (_busy || _selectedDevice == null) return;

        // 파라미터가 로드되지 않은 경우 → 저장 차단 (0으로 덮어쓰기 방지)
        if (!_selectedDevice.IsParametersLoaded)
        {
            MessageBox.Show(
                "Parameters not loaded.",
                "Cannot apply", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The device's current IP is shown in the confirmation so the user can check which unit
        // will be rebooted.
        if (MessageBox.Show("Save changes and reboot device?\n" + _selectedDevice.LocalIP,
            "Apply", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

        SetBusy(true, "Saving...");
        // The bar is reset to 0 of 6 and shown only for the write; `finally` hides it whether the
        // write succeeded, returned false or threw.
        _progressBar.Maximum = 6; _progressBar.Value = 0; _progressBar.Visible = true;
        bool saved = false;
        // `saved` stays false on an exception, so a thrown error and a false return both end at
        // the "Save failed" path below.
        try { saved = await _scanner.WriteParametersAsync(_selectedDevice, CollectParams()); }
        catch (Exception ex) { AppendLog("Save error: " + ex.Message); }
        finally { _progressBar.Visible = false; }

        // On failure, Apply stops here and no reboot is sent.
        if (!saved) { SetBusy(false, "Save failed"); MessageBox.Show("Save failed. Check log for details.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }

        AppendLog("Saved. Rebooting device...");
        SetBusy(true, "Rebooting...");

        // 1) 리부트 명령 전송
        try   { await _scanner.RebootAsync(_selectedDevice); AppendLog("Reboot command sent. Waiting for device..."); }
        catch (Exception ex) { AppendLog("Reboot error: " + ex.Message); }

        // 2) 리부트 대기 — 장비가 재부팅되어 새 바인딩 정보로 돌아올 때까지 충분한 시간
        SetBusy(true, "Waiting for device... (3s)");
        // Fixed pause for the device to restart before searching again; the buttons stay disabled
        // throughout.
        await Task.Delay(3000);

        // 3) 갱신된 설정으로 재검색 — IP가 바뀌었을 수 있으므로 반드시 재검색
        AppendLog("Re-scanning...");
        SetBusy(true, "Re-scanning...");
        // The selection is cleared before re-scanning because the device may come back with a
        // different IP, and the old `NT1Device` instance must not stay targeted.
        _listDevices.Items.Clear();
        _selectedDevice = null;
        ClearFields();

        try   { var bindIp = _cmbBindIP.SelectedItem?.ToString() ?? "0.0.0.0"; await _scanner.SearchAsync(bindIp); }
        catch (Exception ex) { AppendLog("Re-scan error: " + ex.Message); }
        finally         { SetBusy(false, "Applied"); }
    }

    /// <summary>
    /// Same sequence as the tail of `DoApply`: send the reset, wait 3 s, then search again; each
    /// step's exception is logged and the next step still runs.
    /// </summary>
    private async void DoRestore()
    {
        // Reset needs only a selected device; it does not require loaded parameters, since nothing
        // from the fields is sent.
        if (_selectedDevice == null) return;
        if (MessageBox.Show("Factory reset device?\nAll settings will be restored to defaults!",
            "Factory Reset", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;

        SetBusy(true, "Factory resetting...");
        AppendLog("Factory resetting...");

        // 1) 초기화 명령 전송
        try   { await _scanner.RestoreAsync(_selectedDevice); AppendLog("Factory reset command sent. Waiting for device..."); }
        catch (Exception ex) { AppendLog("Factory reset error: " + ex.Message); }

        // 2) 리부트 대기
        SetBusy(true, "Waiting for device... (3s)");
        // Same fixed 3-second wait as after Apply, so the device has time to restart before the
        // search.
        await Task.Delay(3000);

        // 3) 갱신된 설정으로 재검색
        AppendLog("Re-scanning...");
        SetBusy(true, "Re-scanning...");
        _listDevices.Items.Clear();
        _selectedDevice = null;
        ClearFields();

        try   { var bindIp = _cmbBindIP.SelectedItem?.ToString() ?? "0.0.0.0"; await _scanner.SearchAsync(bindIp); }
        catch (Exception ex) { AppendLog("Re-scan error: " + ex.Message); }
        finally         { SetBusy(false, "Factory reset done"); }
    }

    // TCP client 모드 선택 시에만 Remote IP/Port 입력 활성화
    private void UpdateRemoteFieldsState() 
    {
        // Returns early when called before all the controls exist. Otherwise the remote IP and
        // port are editable only in "TCP client" mode, greyed out in any other mode, and client
        // mode also forces the local port text to "0".
        if (_cmbNetMode == null || _txtRemoteIP == null || _txtRemotePort == null) return;
        var mode = _cmbNetMode.SelectedItem?.ToString() ?? "";
        // The mode is compared by display text, so renaming the combo item "TCP client" would
        // change this behaviour.
        bool isClient = mode == "TCP client";
        _txtRemoteIP.Enabled   = isClient;
        _txtRemotePort.Enabled = isClient;
        // 비활성화 시 배경색도 다르게
        var active  = System.Drawing.SystemColors.Window;
        var inactive = System.Drawing.Color.FromArgb(240, 240, 240);
        _txtRemoteIP.BackColor   = isClient ? active : inactive;
        _txtRemotePort.BackColor = isClient ? active : inactive;
        // 클라이언트 모드: Local port = 0으로 설정 (랜덤 포트 사용)
        if (isClient && _txtLocalPort != null)
            _txtLocalPort.Text = "0";
    }

    private void OnDeviceFound(NT1Device dev)
    {
        // A new row shows the MAC address with "..." in the IP column; `Tag` keeps the device
        // object so the selection and load handlers can find it.
        var item = new ListViewItem(dev.MacAddress);
        item.SubItems.Add("...");
        item.Tag = dev;
        _listDevices.Items.Add(item);
        ResizeDeviceListColumns();
    }

    private void OnParametersLoaded(NT1Device dev)
    {
        // Rows are matched by reference to the device object, replacing the "..." placeholder with
        // the loaded IP.
        foreach (ListViewItem item in _listDevices.Items)
            if (item.Tag == dev) item.SubItems[1].Text = dev.LocalIP;

        // When the search yields exactly one row, it is selected and shown automatically; with
        // several rows the user must pick one.
        if (_listDevices.Items.Count == 1)
        {
            _listDevices.Items[0].Selected = true;
            _selectedDevice = dev;
            PopulateFields(dev);
        }
    }

    private void PopulateFields(NT1Device dev)
    {
        // Without page-0 data there is nothing to parse, so the fields are left unchanged.
        if (dev.PageData[0] == null) return;

        // All editable fields come from page 0; the serial number is taken straight from the
        // device object.
        ApplyParams(NT1Parameters.FromPage0(dev.PageData[0]!));
        _txtSerial.Text = dev.SerialNumber;
    }

    private void ApplyParams(NT1Parameters p)
    {
        _cmbDhcp.SelectedIndex = p.DhcpEnabled ? 1 : 0;
        _txtLocalIP.Text       = p.LocalIP;
        _txtGateway.Text       = p.Gateway;
        _txtMask.Text          = p.SubnetMask;
        _txtDns.Text           = "8.8.8.8";
        _txtRemoteIP.Text      = p.RemoteIP;
        _txtLocalPort.Text     = p.LocalPort.ToString();
        _txtRemotePort.Text    = p.RemotePort.ToString();
        _txtWebPort.Text       = p.WebServerPort.ToString();
        _txtUsername.Text      = p.Username;
        _txtPassword.Text      = p.Password;
        // Unknown modes map to index 0 (TCP server) through `ModeToComboIndex`.
        _cmbNetMode.SelectedIndex = ModeToComboIndex(p.Mode);
        _cmbBaud.SelectedItem  = p.BaudRate.ToString();
        _cmbDataBits.SelectedItem = p.DataBits.ToString();
        _cmbStopBits.SelectedItem = p.StopBits.ToString();
        // Parity and flow values above the list range are clamped to the last entry; e.g. parity 7
        // selects "SPACE" (index 4).
        _cmbParity.SelectedIndex  = Math.Min(p.Parity, 4);
        _cmbFlow.SelectedIndex    = Math.Min(p.FlowControl, 3);
        // This runs after the local port has been filled in, so in client mode the loaded port is
        // replaced by "0" on screen.
        UpdateRemoteFieldsState(); // TCP client 모드에 따라 Remote IP/Port 활성화
    }

    private NT1Parameters CollectParams()
    {
        // Builds a fresh parameter set from the fields. Unparsable numbers fall back to fixed
        // values (web port 80, baud 115200, data bits 8, stop bits 1), DNS is always the fixed
        // value, and an unselected mode (-1) maps to TCP client.
        var p = new NT1Parameters
        {
            DhcpEnabled    = _cmbDhcp.SelectedIndex == 1,
            LocalIP        = _txtLocalIP.Text.Trim(),
            Gateway        = _txtGateway.Text.Trim(),
            SubnetMask     = _txtMask.Text.Trim(),
            Dns            = "8.8.8.8",  // 고정값 사용
            RemoteIP       = _txtRemoteIP.Text.Trim(),
            WebServerPort  = int.TryParse(_txtWebPort.Text,    out int wp)  ? wp  : 80,
            Username       = _txtUsername.Text.Trim(),
            Password       = _txtPassword.Text.Trim(),
            Mode           = ComboIndexToMode(_cmbNetMode.SelectedIndex),
            BaudRate       = int.TryParse(_cmbBaud.SelectedItem?.ToString(), out int br) ? br : 115200,
            DataBits       = int.TryParse(_cmbDataBits.SelectedItem?.ToString(), out int db) ? db : 8,
            StopBits       = int.TryParse(_cmbStopBits.SelectedItem?.ToString(), out int sb) ? sb : 1,
            Parity         = _cmbParity.SelectedIndex,
            FlowControl    = _cmbFlow.SelectedIndex,
        };
        // The local and remote ports are assigned only when their text parses, otherwise they keep
        // the value the new object started with; e.g. an empty remote-port box leaves `RemotePort`
        // untouched.
        if (int.TryParse(_txtLocalPort.Text,  out int lp)) p.LocalPort  = lp;
        if (int.TryParse(_txtRemotePort.Text, out int rp)) p.RemotePort = rp;
        return p;
    }

    private void ClearFields()
    {
        // Only text boxes are cleared; combo boxes keep their last selections, and DNS goes back
        // to its fixed value.
        foreach (var tb in new[] { _txtLocalIP, _txtGateway, _txtMask, _txtRemoteIP,
            _txtLocalPort, _txtRemotePort, _txtWebPort, _txtUsername, _txtPassword, _txtSerial })
            tb.Text = string.Empty;
        _txtDns.Text = "8.8.8.8";
    }

    private void AppendLog(string msg)
    {
        // Every log line also becomes the status text, so the status bar shows the latest scanner
        // message.
        _txtLog.AppendText(">> " + msg + "\n");
        _txtLog.ScrollToCaret();
        SetStatus(msg);
    }

    private void SetStatus(string s) => _lblStatus.Text = s;

    private void SetBusy(bool b, string s)
    {
        // This flag and the three buttons' `Enabled` state are always set together, so the UI and
        // the early-return guards agree.
        _busy = b;
        var canUse = !b;
        _btnSearch.Enabled  = canUse;
        _btnApply.Enabled  = canUse;
        _btnRestore.Enabled = canUse;
        SetStatus(s);
    }

    // MAC(62%) + Local IP(나머지) 비율
    private void ResizeDeviceListColumns()
    {
        // Can run before the list exists or during layout, when it has a tiny width; both cases
        // return without touching the columns.
        if (_listDevices == null || _listDevices.Columns.Count < 2) return;
        int inner = _listDevices.ClientSize.Width;
        if (inner <= 40) return;
        // The width reserved for a vertical scroll bar plus 4 px is kept free, so the columns
        // never force a horizontal scroll bar; the result is floored at 120.
        int usable = Math.Max(120, inner - SystemInformation.VerticalScrollBarWidth - 4);
        // The MAC column takes 62% of the usable width but at least 130 px; e.g. usable 279 gives
        // mac 172 and IP 107.
        int macW = Math.Max(130, (int)(usable * 0.62));
        int ipW  = Math.Max(80,  usable - macW);
        // When the minimums overflow, the IP column absorbs the shortfall; e.g. usable 179 gives
        // mac 130 and an IP minimum of 80, and since 210 > 179 the IP width becomes 49.
        if (macW + ipW > usable) ipW = usable - macW;
        _listDevices.Columns[0].Width = macW;
        _listDevices.Columns[1].Width = ipW;
    }

    // ── 탭 그리기 (사각형 파란 상단 선) ──────────────────────────────
    private void DrawTabs(object? sender, DrawItemEventArgs e)
    {
        // Called for each tab header because `DrawMode` is `OwnerDrawFixed`; `e.Index` selects the
        // tab page whose text is drawn.
        var tabControl = (TabControl)sender!;
        var tab     = tabControl.TabPages[e.Index];
        var bounds  = e.Bounds;
        bool sel    = (e.State & DrawItemState.Selected) == DrawItemState.Selected;

        // 배경: 선택된 탭은 흰색, 비선택은 연회색
        Color bg    = sel ? Color.White : Color.FromArgb(236, 240, 246);
        Color fg    = sel ? Color.FromArgb(25, 70, 150) : Color.FromArgb(70, 75, 90);
        Color bord  = Color.FromArgb(190, 205, 230);

        using var bgBrush = new SolidBrush(bg);
        using var bdPen   = new Pen(bord);
        e.Graphics.FillRectangle(bgBrush, bounds);
        // The border is drawn one pixel inside the width and height so its right and bottom edges
        // stay within the tab's bounds.
        e.Graphics.DrawRectangle(bdPen, bounds.X, bounds.Y, bounds.Width - 1, bounds.Height - 1);

        // 선택 탭 상단: 파란 굵은 선
        if (sel)
        {
            // A 3 px accent line across the top marks the selected tab, inset 1 px from the left
            // and 2 px from the right edge.
            using var accentPen = new Pen(C_ACCENT, 3);
            e.Graphics.DrawLine(accentPen,
                bounds.Left + 1, bounds.Top + 1,
                bounds.Right - 2, bounds.Top + 1);
        }

        using var tabFont = new Font("맑은 고딕", 9f, sel ? FontStyle.Bold : FontStyle.Regular);
        TextRenderer.DrawText(e.Graphics, tab.Text,
            tabFont,
            bounds, fg, TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
    }

    // ── 헬퍼: 파라미터 TableLayoutPanel 생성 ─────────────────────────
    private static TableLayoutPanel MakeParamTable(int cols, int rows)
    {
        // Creates one extra row beyond `rows`: row 0 is a 28 px title row, rows 1 to rows−1 are 34
        // px each, and a final percent row absorbs the leftover height. For example, (4, 7) yields
        // 8 rows with parameters in rows 1–6, and the title row receives no control from these
        // callers.
        var t = new TableLayoutPanel
        {
            Dock        = DockStyle.Fill,
            ColumnCount = cols,
            RowCount    = rows + 1,
            Padding     = new Padding(0),
            Margin      = new Padding(0),
        };
        // 라벨 104px, 값은 나머지 균등
        t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 104));  // 라벨1
        // The two value columns split whatever width remains after the two 104 px label columns.
        t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,  50));   // 값1 (절반)
        t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 104));  // 라벨2
        t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,  50));   // 값2 (절반)
        // 타이틀 행
        t.RowStyles.Add(new RowStyle(SizeType.Absolute, SECTION_ROW_HEIGHT));
        // 파라미터 행 34px, 마지막 행은 나머지 공간
        for (int i = 1; i < rows; i++)
            t.RowStyles.Add(new RowStyle(SizeType.Absolute, PARAM_ROW_HEIGHT));
        // This row only fills the space below the last parameter row, so the parameter rows keep
        // their fixed height.
        t.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        return t;
    }

    // ── 파라미터 행 추가 (2개 파라미터) ────────────────────────────────
    private static void AddRow(TableLayoutPanel t, int row,
        string l1, Control c1,
        string l2, Control c2)
    {
        // Places label, value, label, value in columns 0–3 of the given row; an empty second label
        // with a transparent panel leaves the right half blank.
        t.Controls.Add(Lbl(l1), 0, row);
        t.Controls.Add(c1,      1, row);
        t.Controls.Add(Lbl(l2), 2, row);
        t.Controls.Add(c2,      3, row);
    }

    // Gateway/Local IP 같은 굵은 라벨
    private static void AddRowBold(TableLayoutPanel t, int row,
        string l1, Control c1,
        string l2, Control c2)
    {
        // Same placement as `AddRow`, with both labels in bold.
        t.Controls.Add(LblBold(l1), 0, row);
        t.Controls.Add(c1,          1, row);
        t.Controls.Add(LblBold(l2), 2, row);
        t.Controls.Add(c2,          3, row);
    }

    // 라벨: 우측 정렬, 이름에서 값 사이 좁은 패딩
    private static Label Lbl(string text) => new()
    {
        Text      = text,
        Dock      = DockStyle.Fill,
        TextAlign = ContentAlignment.MiddleRight,
        Padding   = new Padding(0, 0, 6, 0),   // 우측(값 쪽)에만 6px 패딩
        Margin    = new Padding(1),
        ForeColor = Color.FromArgb(55, 65, 95),
        Font      = new Font("맑은 고딕", 8.5f),
        AutoEllipsis = true,
    };

    /// <summary>
    /// Identical to `Lbl` except for the bold font.
    /// </summary>
    private static Label LblBold(string text) => new()
    {
        Text      = text,
        Dock      = DockStyle.Fill,
        TextAlign = ContentAlignment.MiddleRight,
        Padding   = new Padding(0, 0, 6, 0),
        Margin    = new Padding(1),
        ForeColor = Color.FromArgb(55, 65, 95),
        Font      = new Font("맑은 고딕", 8.5f, FontStyle.Bold),
        AutoEllipsis = true,
    };

    // TextBox
    private static TextBox Txt(bool ro = false) => new()
    {
        Dock      = DockStyle.Fill,
        ReadOnly  = ro,
        BackColor = ro ? Color.FromArgb(242, 244, 248) : Color.White,
        Margin    = new Padding(2, 3, 2, 3),
        BorderStyle = BorderStyle.FixedSingle,
        Font      = new Font("맑은 고딕", 9f),
    };

    // ComboBox
    private static ComboBox Cmb(string[] items)
    {
        // Every combo is a drop-down list, so only the supplied items can be chosen and free text
        // is never entered.
        var c = new ComboBox
        {
            Dock          = DockStyle.Fill,
            DropDownStyle = ComboBoxStyle.DropDownList,
            Margin        = new Padding(2, 3, 2, 3),
            IntegralHeight = false,
            Font          = new Font("맑은 고딕", 9f),
            BackColor     = Color.White,
            FlatStyle     = FlatStyle.Flat,
        };
        // Selects the first item when the list is not empty, so `SelectedItem` is non-null unless
        // a caller selects otherwise.
        c.Items.AddRange(items);
        // This initial selection is made before any caller attaches `SelectedIndexChanged`, so it
        // never fires those handlers.
        if (c.Items.Count > 0) c.SelectedIndex = 0;
        return c;
    }

    // 섹션 라벨 — 파란 배경 (선택 탭과 동일 계열)
    private static Label SectionLabel(string text, DockStyle dock) => new()
    {
        Text      = text,
        Dock      = dock,
        Height    = 22,
        BackColor = C_ACCENT,
        ForeColor = Color.White,                      // 흰 글씨로 밝게
        Font      = new Font("맑은 고딕", 8.5f, FontStyle.Bold),
        TextAlign = ContentAlignment.MiddleLeft,
        Padding   = new Padding(6, 0, 0, 0)
    };

    // 패널 내 인라인 섹션 헤더
    private static Label SectionInline(string text) => new()
    {
        Text      = text,
        Dock      = DockStyle.Fill,
        Font      = new Font("맑은 고딕", 9f, FontStyle.Bold),
        ForeColor = Color.FromArgb(25, 70, 150),
        TextAlign = ContentAlignment.MiddleLeft,
        Margin    = new Padding(3)
    };
    // 버튼 (팔레트 컬러 적용)
    private static Button MakeBtn(string text, int x, int y, int w, int h, Color back) => new()
    {
        Text      = text,
        Location  = new Point(x, y), Size = new Size(w, h),
        BackColor = back, ForeColor = Color.White,
        FlatStyle = FlatStyle.Flat,
        Font      = new Font("맑은 고딕", 9f),
        Margin    = new Padding(6, 0, 0, 0),
        Cursor    = Cursors.Hand,
        UseVisualStyleBackColor = false,
        FlatAppearance = { BorderSize = 0,
            MouseOverBackColor = ControlPaint.Light(back, 0.2f),
            MouseDownBackColor = ControlPaint.Dark(back, 0.15f) },
    };

    // ── 헬퍼 ────────────────────────────────────────────────────────────
    private static NetworkMode ComboIndexToMode(int idx) =>
        idx >= 0 && idx < _comboIndexToMode.Length ? _comboIndexToMode[idx] : NetworkMode.TcpClient;

    /// <summary>
    /// Inverse of `_comboIndexToMode`; any mode outside the two handled values displays as TCP
    /// server.
    /// </summary>
    private static int ModeToComboIndex(NetworkMode m) => m switch
    {
        NetworkMode.TcpServer  => 0,
        NetworkMode.TcpClient  => 1,
        _ => 0
    };

    /// <summary>
    /// Index order matches the combo items "TCP server", "TCP client"; `ComboIndexToMode` returns
    /// TCP client for any index outside this array.
    /// </summary>
    private static readonly NetworkMode[] _comboIndexToMode =
    [ NetworkMode.TcpServer, NetworkMode.TcpClient ];

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // The scanner is disposed before the base closing logic runs; it is disposed whether or
        // not a search is still in progress.
        _scanner.Dispose();
        base.OnFormClosing(e);
    }
}
