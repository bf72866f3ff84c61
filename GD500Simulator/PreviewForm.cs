/*
 * Draws the packets the main window sends onto a bitmap canvas, shows it at a chosen zoom, and
 * lets the user edit that canvas. Packets arrive through MainForm.PacketSent and pass from
 * ShowPackets to ShowPacket. ShowPacket then picks one of five cases: a background slot, a time
 * packet redrawn every second, a scrolling section, a blinking section, or a plain render. Each
 * animation runs on its own WinForms timer. All four timers are stopped before any new packet is
 * drawn, so one animation never paints over the next. Pixel strokes, background images and opened
 * BMPs write straight into Canvas, and undo/redo keep whole-canvas clones. Text overlays stay
 * separate and are merged on top only by Compose, when painting or saving.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Text.RegularExpressions;

namespace GD500Simulator;

/// <summary>
/// 미리보기 창: 메인 창이 보내는 패킷을 PreviewRenderer로 그림 (스크롤, 깜빡임, 시간, 배경 포함).
/// 편집창: 픽셀 그리기(실행 취소/재실행), 텍스트 오버레이, BMP 저장/열기.
/// </summary>
internal class PreviewForm : LocalizedForm
{
    /// <summary>
    /// AddOverlay refuses to add a sixth overlay and reports the limit in the status line instead.
    /// </summary>
    private const int MaxOverlays = 5;
    /// <summary>
    /// Background slots are read from this folder under the application base directory, as
    /// file1.bmp to file9.bmp.
    /// </summary>
    internal const string BackgroundFolder = "backgrounds";
    /// <summary>
    /// Parallel to ZoomKeys: the Zoom combo's selected index picks the factor, and the default
    /// index 1 means 1x.
    /// </summary>
    private static readonly float[] Zooms = { 0.5f, 1f, 2f, 4f };
    private static readonly string[] ZoomKeys = { "preview.zoom0.5", "preview.zoom1", "preview.zoom2", "preview.zoom4" };
    /// <summary>픽셀 색 목록: 이름 키와 팔레트 번호.</summary>
    private static readonly (string Key, int Index)[] PixelColors =
    {
        ("preview.cname.black", 0), ("preview.cname.red", 1), ("preview.cname.green", 2), ("preview.cname.blue", 4),
        ("preview.cname.yellow", 3), ("preview.cname.magenta", 5), ("preview.cname.cyan", 6), ("preview.cname.white", 7),
    };

    /// <summary>
    /// A line of text that Compose draws over the canvas without changing canvas pixels. Align 0 is
    /// left, 1 is centre and any other value is right. Y is the top edge in canvas pixels. ColorIdx
    /// is a palette index for Mina2FontRenderer.GetColor, and its default 7 is the white entry of
    /// PixelColors.
    /// </summary>
    internal class TextOverlay
    {
        public string Text = "";
        /// <summary>
        /// The size is in pixels rather than points, so the text height matches canvas pixels
        /// before zoom.
        /// </summary>
        public Font Font = new(Localizer.Translate("preview.fontFamily"), 12f, GraphicsUnit.Pixel);
        public int Align, Y, ColorIdx = 7;
    }

    private readonly MainForm _main;
    private PreviewRenderer _renderer = null!;
    /// <summary>
    /// The bitmap that the first Render("") returned. Later renderer calls in this class ignore
    /// their return value, so their output is seen only through this same bitmap, which is painted
    /// and edited.
    /// </summary>
    internal Bitmap Canvas = null!;
    internal readonly List<TextOverlay> Overlays = new();
    /// <summary>
    /// Each entry is a full clone of Canvas. Starting a stroke clears the redo stack.
    /// </summary>
    private readonly Stack<Bitmap> _undo = new(), _redo = new();

    private readonly Label _lblZoom = new() { AutoSize = true };
    internal readonly ComboBox Zoom = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly Button _btnClear = new(), _btnEditor = new();
    internal readonly Label Status = new() { AutoSize = true };
    internal readonly PictureBox View = new() { BackColor = Color.Black };
    private readonly Panel _editor = new() { Visible = false };
    internal readonly CheckBox PixelDraw = new() { Appearance = Appearance.Button };
    internal readonly ComboBox PixelColor = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly Button _btnInsertText = new(), _btnFont = new(), _btnL = new(), _btnC = new(), _btnR = new(), _btnDelete = new(), _btnSave = new(), _btnOpen = new();
    internal readonly ComboBox OverlayList = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    internal readonly TextBox OverlayText = new();

    internal readonly System.Windows.Forms.Timer ScrollTimer = new(), BlinkTimer = new(), TimeTimer = new(), BgTimer = new();
    /// <summary>
    /// Builds a new array on every access; used only to stop or dispose all four timers together.
    /// </summary>
    private System.Windows.Forms.Timer[] Timers => new[] { ScrollTimer, BlinkTimer, TimeTimer, BgTimer };
    private TextDisplayCommand? _scrollCmd, _blinkCmd;
    private string _blinkPacket = "";
    /// <summary>
    /// Scroll state, all in pixels or ticks: the current offset, the offset where scrolling ends,
    /// the offset where it pauses, and how many ticks have been spent paused.
    /// </summary>
    private int _scrollOffset, _scrollEnd, _scrollHoldAt, _holdTicks;
    private bool _blinkOn;
    private string _timePacket = "";
    private int _bgFirst, _bgLast, _bgCurrent;
    private Point _strokeStart, _strokeLast;
    /// <summary>
    /// The canvas as it was when the stroke began. It is non-null only while a mouse button is
    /// held, and Shift lines are redrawn from it.
    /// </summary>
    private Bitmap? _strokeBase;
    private int _strokeColor;

    /// <summary>
    /// Lays out the controls, wires events, creates the first canvas and then subscribes to
    /// MainForm; OnFormClosed removes those subscriptions again.
    /// </summary>
    public PreviewForm(MainForm main)
    {
        _main = main;
        ClientSize = new Size(700, 420);
        StartPosition = FormStartPosition.CenterParent;
        Font = main.Font;
        KeyPreview = true;

        _lblZoom.Location = new Point(10, 13);
        Zoom.SetBounds(80, 9, 100, 24);
        _btnClear.SetBounds(190, 7, 110, 28);
        _btnEditor.SetBounds(305, 7, 110, 28);
        Status.Location = new Point(10, 42);
        View.SetBounds(10, 65, 680, 200);
        View.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;
        Controls.AddRange(new Control[] { _lblZoom, Zoom, _btnClear, _btnEditor, Status, View, _editor });

        _editor.SetBounds(10, 270, 680, 140);
        _editor.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;
        PixelDraw.SetBounds(0, 0, 110, 28); PixelColor.SetBounds(115, 2, 100, 24);
        _btnInsertText.SetBounds(0, 35, 110, 28); OverlayList.SetBounds(115, 37, 60, 24); OverlayText.SetBounds(180, 37, 180, 24);
        _btnFont.SetBounds(365, 35, 80, 28); _btnL.SetBounds(450, 35, 35, 28); _btnC.SetBounds(488, 35, 35, 28); _btnR.SetBounds(526, 35, 35, 28);
        _btnDelete.SetBounds(566, 35, 70, 28);
        _btnSave.SetBounds(0, 70, 80, 28); _btnOpen.SetBounds(85, 70, 80, 28);
        _editor.Controls.AddRange(new Control[] { PixelDraw, PixelColor, _btnInsertText, OverlayList, OverlayText, _btnFont, _btnL, _btnC, _btnR, _btnDelete, _btnSave, _btnOpen });

        // Zoom items use the key as their value; PixelColor items carry the palette number as
        // Value, which BeginStroke and AddOverlay parse back.
        foreach (var k in ZoomKeys) Zoom.Items.Add(new Localizer.Item(k, k));
        Zoom.SelectedIndex = 1;
        foreach (var c in PixelColors) PixelColor.Items.Add(new Localizer.Item(c.Index.ToString(), c.Key));
        // Index 1 is red (palette 1), so a left-click draws red until another colour is chosen.
        PixelColor.SelectedIndex = 1;

        Zoom.SelectedIndexChanged += (s, e) => View.Invalidate();
        _btnClear.Click += (s, e) => ClearCanvas();
        // ApplyTexts runs after the toggle so the button label switches between open and close.
        _btnEditor.Click += (s, e) => { _editor.Visible = !_editor.Visible; ApplyTexts(); };
        PixelDraw.CheckedChanged += (s, e) => SetStatus(PixelDraw.Checked
            ? string.Format(Localizer.Translate("preview.pixelModeFmt"), PixelColor.Text)
            : Localizer.Translate("preview.pixelModeOff"));
        _btnInsertText.Click += (s, e) => AddOverlay();
        OverlayList.SelectedIndexChanged += (s, e) => { if (SelectedOverlay is TextOverlay o) OverlayText.Text = o.Text; };
        OverlayText.TextChanged += (s, e) => { if (SelectedOverlay is TextOverlay o) { o.Text = OverlayText.Text; View.Invalidate(); } };
        _btnFont.Click += (s, e) => ChooseFont();
        _btnL.Click += (s, e) => AlignOverlay(0);
        _btnC.Click += (s, e) => AlignOverlay(1);
        _btnR.Click += (s, e) => AlignOverlay(2);
        _btnDelete.Click += (s, e) => DeleteOverlay();
        _btnSave.Click += (s, e) => { using var d = new SaveFileDialog { Filter = Localizer.Translate("preview.bmpFilter") }; if (d.ShowDialog(this) == DialogResult.OK) SaveBmp(d.FileName); };
        _btnOpen.Click += (s, e) => { using var d = new OpenFileDialog { Filter = Localizer.Translate("preview.bmpFilter") }; if (d.ShowDialog(this) == DialogResult.OK) OpenBmp(d.FileName); };

        View.Paint += (s, e) => PaintView(e.Graphics);
        // The right button always paints black (palette 0), whatever colour is selected.
        View.MouseDown += (s, e) => { if (PixelDraw.Checked) BeginStroke(ToCanvas(e.Location), e.Button == MouseButtons.Right); };
        // Moves count only while a button is held; holding Shift turns the stroke into a straight
        // line from its start point.
        View.MouseMove += (s, e) => { if (PixelDraw.Checked && e.Button != MouseButtons.None) ContinueStroke(ToCanvas(e.Location), ModifierKeys.HasFlag(Keys.Shift)); };
        // Clearing the base ends the stroke, so further moves are ignored by ContinueStroke until
        // the next press.
        View.MouseUp += (s, e) => _strokeBase = null;
        // KeyPreview lets the form see Ctrl+Z and Ctrl+Y even when a child control such as
        // OverlayText has focus.
        KeyDown += (s, e) =>
        {
            if (e.Control && e.KeyCode == Keys.Z) Undo();
            else if (e.Control && e.KeyCode == Keys.Y) Redo();
        };

        ScrollTimer.Tick += (s, e) => ScrollTick();
        BlinkTimer.Tick += (s, e) => BlinkTick();
        TimeTimer.Interval = 1000;
        // Re-expands the stored raw packet with the current time on every tick, so clock
        // placeholders advance once a second.
        TimeTimer.Tick += (s, e) => DrawPacket(TimePlaceholders.ExpandPacket(_timePacket, DateTime.Now));
        BgTimer.Tick += (s, e) => BgTick();

        // A renderer and Canvas must exist before the first PacketSent or ScreenSizeChanged event
        // can arrive.
        NewCanvas();
        _main.PacketSent += ShowPackets;
        _main.ScreenSizeChanged += NewCanvas;
        ApplyTexts();
        Status.Text = Localizer.Translate("preview.hint");
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Detaching stops later packets or size changes from drawing on a closed form and lets
        // MainForm drop its reference to it.
        _main.PacketSent -= ShowPackets;
        _main.ScreenSizeChanged -= NewCanvas;
        foreach (var t in Timers) t.Dispose();
        base.OnFormClosed(e);
    }

    /// <summary>
    /// Math.Max maps SelectedIndex -1 (no selection) to the first entry, 0.5x, instead of indexing
    /// out of range.
    /// </summary>
    internal float ZoomFactor => Zooms[Math.Max(0, Zoom.SelectedIndex)];
    /// <summary>
    /// Null when nothing is selected or the index no longer matches an entry in Overlays.
    /// </summary>
    private TextOverlay? SelectedOverlay => OverlayList.SelectedIndex >= 0 && OverlayList.SelectedIndex < Overlays.Count ? Overlays[OverlayList.SelectedIndex] : null;

    private void SetStatus(string text) => Status.Text = text;

    /// <summary>화면 크기가 바뀌면 새 캔버스.</summary>
    private void NewCanvas()
    {
        // A new size needs a new renderer and bitmap. The undo and redo history is dropped because
        // those clones have the old size, while overlays are kept.
        StopAnimations();
        _renderer = new PreviewRenderer(_main.ScreenSize.Width, _main.ScreenSize.Height);
        Canvas = _renderer.Render("");
        _undo.Clear(); _redo.Clear();
        // Refreshes the window title, which shows the current screen size.
        ApplyTexts();
        View.Invalidate();
    }

    private void StopAnimations()
    {
        foreach (var t in Timers) t.Stop();
    }

    internal void ClearCanvas()
    {
        StopAnimations();
        // Resets the existing renderer, so Canvas keeps pointing at the same bitmap.
        _renderer.Reset();
        SetStatus(Localizer.Translate("preview.clearDone"));
        View.Invalidate();
    }

    /// <summary>보낸 텍스트(패킷 하나 또는 여러 개)를 차례로 그림.</summary>
    internal void ShowPackets(string text)
    {
        // ShowPacket clears Status first, so after the loop Status is empty only if the last
        // packet set no scroll, blink, time or background message. An exception in any packet
        // skips the remaining ones and shows the error instead.
        var packets = MainForm.SplitPackets(text);
        try
        {
            foreach (var p in packets) ShowPacket(p);
            // 스크롤·깜빡임·시간·배경 메시지가 없을 때만 렌더 완료
            if (Status.Text.Length == 0)
                SetStatus(packets.Count == 1
                    ? string.Format(Localizer.Translate("preview.renderDoneSingleFmt"), Canvas.Width, Canvas.Height)
                    : string.Format(Localizer.Translate("preview.renderDoneMultiFmt"), packets.Count, Canvas.Width, Canvas.Height));
        }
        catch (Exception ex)
        {
            SetStatus(string.Format(Localizer.Translate("preview.errorFmt"), ex.Message));
        }
        // Runs on success and on error, so whatever was drawn before a failure still appears.
        View.Invalidate();
    }

    private void ShowPacket(string packet)
    {
        SetStatus("");
        // A whole-packet #{CB...}# command is handled before parsing. ShowBackground stops the
        // other animations itself.
        var bg = Regex.Match(packet, @"^#\{CB(.*)\}#$");
        if (bg.Success) { ShowBackground(bg.Groups[1].Value); return; }
        // Any earlier scroll, blink, time or background timer would otherwise keep drawing over
        // this packet.
        StopAnimations();
        // Time packets are kept raw so that each TimeTimer tick expands them again with the
        // current time.
        if (TimePlaceholders.Contains(packet))
        {
            _timePacket = packet;
            DrawPacket(TimePlaceholders.ExpandPacket(packet, DateTime.Now));
            TimeTimer.Start();
            SetStatus(Localizer.Translate("preview.timeTick"));
            return;
        }
        var cmd = PacketParser.Parse(packet);
        // A scroll-mode section is not drawn statically; ScrollTimer draws it frame by frame.
        if (cmd != null && cmd.ScrollMode == 1 && cmd.Section >= 0)
        {
            _renderer.PrepareSection(cmd);
            _scrollCmd = cmd;
            // An EndX of 0 means the region reaches the right edge of the canvas. For example,
            // StartX 10 with EndX 0 on a 128-wide canvas gives regionW 118.
            int regionW = (cmd.EndX == 0 ? Canvas.Width : cmd.EndX) - cmd.StartX;
            _scrollOffset = 0;
            int textW = _renderer.CalcTextWidth(cmd);
            // Scrolling pauses once the text is fully in view and ends when it has fully left.
            // With textW 50 and regionW 118, it holds at offset 50 and stops at 168.
            _scrollHoldAt = Math.Min(regionW, textW);
            _scrollEnd = regionW + textW;
            _holdTicks = 0;
            // The interval is 100 / speed ms with a floor of 10. Speed 4 gives 25 ms, speed 20
            // gives 5 ms and is clamped to 10, and speed 0 or below is treated as 1, giving 100
            // ms.
            ScrollTimer.Interval = Math.Max(10, 100 / Math.Max(1, cmd.ScrollSpeedX));
            ScrollTimer.Start();
            SetStatus(string.Format(Localizer.Translate("preview.scrollFmt"), cmd.ScrollSpeedX, cmd.HoldTimeY));
            return;
        }
        // Blinking packets are drawn here too, so the text is visible before the first blink tick.
        DrawPacket(packet);
        if (cmd != null && cmd.ScrollMode == 2 && cmd.Section >= 0)
        {
            (_blinkCmd, _blinkPacket, _blinkOn) = (cmd, packet, true);
            // The interval is 1000 / speed ms with a floor of 50: speed 3 gives 333 ms, and speed
            // 0 gives 1000 ms.
            BlinkTimer.Interval = Math.Max(50, 1000 / Math.Max(1, cmd.BlinkSpeed));
            BlinkTimer.Start();
            SetStatus(string.Format(Localizer.Translate("preview.blinkFmt"), cmd.BlinkSpeed));
        }
    }

    private void DrawPacket(string packet)
    {
        _renderer.Render(packet);
        View.Invalidate();
    }

    /// <summary>한 칸 왼쪽으로. 글자가 다 보이면 HoldTimeY초 멈추고, 다 지나가면 끝.</summary>
    internal void ScrollTick()
    {
        if (_scrollCmd == null) return;
        // The pause happens only at the hold offset, and counts ticks until ticks × interval
        // reaches HoldTimeY seconds. At 25 ms and HoldTimeY 2, that is 80 ticks. A HoldTimeY of 0
        // gives no pause.
        if (_scrollOffset == _scrollHoldAt && _holdTicks * ScrollTimer.Interval < _scrollCmd.HoldTimeY * 1000) { _holdTicks++; return; }
        _scrollOffset++;
        _renderer.RenderScrollFrame(_scrollCmd, _scrollOffset);
        // The final frame is still rendered before the timer stops.
        if (_scrollOffset >= _scrollEnd) ScrollTimer.Stop();
        View.Invalidate();
    }

    internal void BlinkTick()
    {
        if (_blinkCmd == null) return;
        // _blinkOn starts true, so the first tick blanks the section and the next one restores the
        // full packet.
        _blinkOn = !_blinkOn;
        if (_blinkOn) _renderer.Render(_blinkPacket); else _renderer.RenderBlank(_blinkCmd);
        View.Invalidate();
    }

    // ── 배경 ──
    private static string SlotPath(int slot) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, BackgroundFolder, $"file{slot}.bmp");

    /// <summary>CB&lt;n&gt;: 슬롯 n 표시, CB(first,last,ms): first~last를 ms마다 차례로.</summary>
    private void ShowBackground(string arg)
    {
        StopAnimations();
        // An argument in parentheses means an animation; anything else is treated as a single slot
        // number.
        var anim = Regex.Match(arg, @"^\((.*)\)$");
        if (!anim.Success)
        {
            // A non-number or a slot outside 1 to 9 is ignored silently. Status stays empty, so
            // ShowPackets reports a normal render.
            if (int.TryParse(arg, out int slot) && slot >= 1 && slot <= 9) LoadBackground(slot);
            return;
        }
        var parts = anim.Groups[1].Value.Split(',');
        // Exactly three integers are required: "(1,3,500)" passes, while "(1,3)" or "(1,x,500)"
        // shows the argument error.
        if (parts.Length != 3 || !int.TryParse(parts[0], out int first) || !int.TryParse(parts[1], out int last) || !int.TryParse(parts[2], out int ms))
        {
            SetStatus(string.Format(Localizer.Translate("preview.cbArgErr"), arg));
            return;
        }
        if (first < 1 || last > 9 || first > last || ms <= 0)
        {
            SetStatus(string.Format(Localizer.Translate("preview.cbRangeErr"), first, last, ms));
            return;
        }
        // Every slot is checked before animating, so a missing file is reported once up front
        // rather than failing on some later tick.
        for (int s = first; s <= last; s++)
            if (!File.Exists(SlotPath(s)))
            {
                SetStatus(string.Format(Localizer.Translate("preview.cbSlotMissing"), s, first, last, ms));
                return;
            }
        (_bgFirst, _bgLast, _bgCurrent) = (first, last, first);
        LoadBackground(first);
        BgTimer.Interval = ms;
        BgTimer.Start();
        SetStatus(string.Format(Localizer.Translate("preview.bgAnim"), first, last, ms));
    }

    internal void BgTick()
    {
        // Cycles through the range and wraps around: with first 2 and last 4 it shows 3, 4, 2, 3,
        // and so on.
        _bgCurrent = _bgCurrent >= _bgLast ? _bgFirst : _bgCurrent + 1;
        LoadBackground(_bgCurrent);
    }

    private void LoadBackground(int slot)
    {
        string path = SlotPath(slot);
        if (!File.Exists(path)) { SetStatus(string.Format(Localizer.Translate("preview.bgFileMissing"), path)); return; }
        try
        {
            using (var img = LoadBitmap(path)) DrawOnCanvas(img);
            // While the animation timer runs, the per-frame loaded message is skipped so the
            // animation status stays visible. ShowBackground loads the first slot before starting
            // the timer, then replaces that message with its own.
            if (!BgTimer.Enabled) SetStatus(string.Format(Localizer.Translate("preview.bgLoaded"), Path.GetFileName(path)));
        }
        catch (Exception ex) { SetStatus(string.Format(Localizer.Translate("preview.bgLoadFail"), ex.Message)); }
    }

    /// <summary>파일을 잠그지 않도록 메모리로 읽음.</summary>
    private static Bitmap LoadBitmap(string path)
    {
        // Reading all bytes first releases the file at once. The final Bitmap copy no longer
        // depends on the stream, which is disposed when this method returns.
        using var ms = new MemoryStream(File.ReadAllBytes(path));
        using var img = Image.FromStream(ms);
        return new Bitmap(img);
    }

    private void DrawOnCanvas(Image img)
    {
        using (var g = Graphics.FromImage(Canvas))
        {
            // SourceCopy replaces the pixels, alpha included, instead of blending. The image is
            // drawn unscaled at the top-left: a larger one is cut off at the canvas edge, and a
            // smaller one leaves the rest of the canvas unchanged.
            g.CompositingMode = CompositingMode.SourceCopy;
            g.InterpolationMode = InterpolationMode.NearestNeighbor;
            g.DrawImage(img, new Rectangle(0, 0, img.Width, img.Height));
        }
        View.Invalidate();
    }

    // ── 그리기 ──
    /// <summary>캔버스 + 텍스트 오버레이.</summary>
    internal Bitmap Compose()
    {
        // Returns a new bitmap on every call, which the caller must dispose; Canvas itself is
        // never altered.
        var bmp = new Bitmap(Canvas.Width, Canvas.Height, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bmp);
        g.DrawImageUnscaled(Canvas, 0, 0);
        // Single-bit text has no anti-aliasing, so every overlay pixel is a solid palette colour.
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SingleBitPerPixelGridFit;
        foreach (var o in Overlays)
        {
            using var brush = new SolidBrush(Mina2FontRenderer.GetColor(o.ColorIdx));
            var fmt = new StringFormat { Alignment = o.Align == 0 ? StringAlignment.Near : o.Align == 1 ? StringAlignment.Center : StringAlignment.Far };
            // The layout box runs from Y to the bottom at full width, so the alignment applies
            // only horizontally.
            g.DrawString(o.Text, o.Font, brush, new RectangleF(0, o.Y, bmp.Width, bmp.Height - o.Y), fmt);
        }
        return bmp;
    }

    private void PaintView(Graphics g)
    {
        // The image is composed afresh on every paint so overlay edits show at once; it is
        // disposed after drawing.
        using var img = Compose();
        g.InterpolationMode = InterpolationMode.NearestNeighbor;
        // Nearest-neighbour sampling with a half-pixel offset scales each canvas pixel into a
        // crisp square block without smearing.
        g.PixelOffsetMode = PixelOffsetMode.Half;
        g.DrawImage(img, new RectangleF(0, 0, img.Width * ZoomFactor, img.Height * ZoomFactor));
    }

    /// <summary>
    /// Divides by the zoom and truncates: at 2x, view point (7,5) becomes canvas (3,2). The result
    /// can lie outside the canvas, and DrawLine skips such points.
    /// </summary>
    private Point ToCanvas(Point p) => new((int)(p.X / ZoomFactor), (int)(p.Y / ZoomFactor));

    // ── 픽셀 편집 ──
    internal void BeginStroke(Point p, bool black)
    {
        // The snapshot is taken before any pixel changes, so a single undo reverts the whole
        // stroke.
        _undo.Push((Bitmap)Canvas.Clone());
        _redo.Clear();
        // A second, separate clone that ContinueStroke draws back for Shift lines; it does not
        // share pixels with the undo entry.
        _strokeBase = (Bitmap)Canvas.Clone();
        _strokeColor = black ? 0 : int.Parse(((Localizer.Item)PixelColor.SelectedItem).Value);
        _strokeStart = _strokeLast = p;
        // Draws a single dot, so a click without moving still marks a pixel.
        DrawLine(p, p);
    }

    /// <summary>Shift: 시작점에서 직선 (획 시작 상태로 되돌린 뒤), 아니면 지나간 자리를 이어 칠함.</summary>
    internal void ContinueStroke(Point p, bool straight)
    {
        // Moves are ignored unless a stroke is active, for example when the press happened outside
        // pixel mode.
        if (_strokeBase == null) return;
        if (straight)
        {
            // Restoring the start state first erases the previous preview line, so only the
            // current straight line remains.
            DrawOnCanvas(_strokeBase);
            DrawLine(_strokeStart, p);
        }
        else DrawLine(_strokeLast, p);
        _strokeLast = p;
    }

    private void DrawLine(Point a, Point b)
    {
        // Draws an integer Bresenham line with a negative dy and a combined error term. From (0,0)
        // to (3,1): dx 3, dy -1, err 2, giving pixels (0,0), (1,0), (2,1), (3,1).
        var c = Mina2FontRenderer.GetColor(_strokeColor);
        int dx = Math.Abs(b.X - a.X), dy = -Math.Abs(b.Y - a.Y), sx = a.X < b.X ? 1 : -1, sy = a.Y < b.Y ? 1 : -1, err = dx + dy;
        for (int x = a.X, y = a.Y; ; )
        {
            // Points outside the canvas are skipped, but the walk continues so the part inside is
            // still drawn.
            if (x >= 0 && y >= 0 && x < Canvas.Width && y < Canvas.Height) Canvas.SetPixel(x, y, c);
            if (x == b.X && y == b.Y) break;
            int e2 = 2 * err;
            if (e2 >= dy) { err += dy; x += sx; }
            if (e2 <= dx) { err += dx; y += sy; }
        }
        View.Invalidate();
    }

    /// <summary>
    /// Undo moves the current canvas onto the redo stack; Redo does the reverse.
    /// </summary>
    internal void Undo() => Swap(_undo, _redo);
    internal void Redo() => Swap(_redo, _undo);

    private void Swap(Stack<Bitmap> from, Stack<Bitmap> to)
    {
        // An empty stack does nothing. Otherwise the current canvas is saved on the other stack
        // and the popped bitmap is copied into Canvas. Canvas stays the same object, and the
        // popped clone is disposed.
        if (from.Count == 0) return;
        to.Push((Bitmap)Canvas.Clone());
        using var img = from.Pop();
        DrawOnCanvas(img);
    }

    // ── 텍스트 오버레이 ──
    internal void AddOverlay()
    {
        if (Overlays.Count >= MaxOverlays) { SetStatus(string.Format(Localizer.Translate("preview.overlayMaxFmt"), MaxOverlays)); return; }
        // New overlays stack 14 pixels apart and take the colour selected for pixel drawing.
        var o = new TextOverlay { Text = Localizer.Translate("preview.text"), Y = Overlays.Count * 14, ColorIdx = int.Parse(((Localizer.Item)PixelColor.SelectedItem).Value) };
        Overlays.Add(o);
        // List entries are 1-based numbers whose positions match those in Overlays.
        OverlayList.Items.Add(Overlays.Count.ToString());
        OverlayList.SelectedIndex = Overlays.Count - 1;
        SetStatus(string.Format(Localizer.Translate("preview.overlayAddedFmt"), Overlays.Count, MaxOverlays));
        View.Invalidate();
    }

    private void ChooseFont()
    {
        if (SelectedOverlay is not TextOverlay o) return;
        using var d = new FontDialog { Font = o.Font };
        if (d.ShowDialog(this) == DialogResult.OK) { o.Font = d.Font; View.Invalidate(); }
    }

    private void AlignOverlay(int align)
    {
        if (SelectedOverlay is TextOverlay o) { o.Align = align; View.Invalidate(); }
    }

    private void DeleteOverlay()
    {
        if (SelectedOverlay is null) return;
        // After removal, the list is renumbered from 1 and the selection moves to the last entry,
        // or to -1 when none remain.
        Overlays.RemoveAt(OverlayList.SelectedIndex);
        OverlayList.Items.Clear();
        for (int i = 1; i <= Overlays.Count; i++) OverlayList.Items.Add(i.ToString());
        OverlayList.SelectedIndex = Overlays.Count - 1;
        View.Invalidate();
    }

    // ── 저장 / 열기 ──
    internal void SaveBmp(string path)
    {
        try
        {
            // The saved BMP includes the text overlays. Errors appear in the status line instead
            // of propagating.
            using var img = Compose();
            img.Save(path, ImageFormat.Bmp);
            SetStatus(string.Format(Localizer.Translate("preview.saveDoneFmt"), Path.GetFileName(path)));
        }
        catch (Exception ex) { SetStatus(string.Format(Localizer.Translate("preview.saveFailFmt"), ex.Message)); }
    }

    internal void OpenBmp(string path)
    {
        if (!File.Exists(path)) { SetStatus(string.Format(Localizer.Translate("preview.openMissingFmt"), path)); return; }
        try
        {
            // The snapshot is pushed before loading, so opening a file can be undone.
            _undo.Push((Bitmap)Canvas.Clone());
            using (var img = LoadBitmap(path)) DrawOnCanvas(img);
            SetStatus(string.Format(Localizer.Translate("preview.openLoadedFmt"), Path.GetFileName(path)));
        }
        catch (Exception ex) { SetStatus(string.Format(Localizer.Translate("preview.openFailFmt"), ex.Message)); }
    }

    protected override void ApplyTexts()
    {
        // Called at startup, on each editor toggle and on every canvas change; the title shows the
        // current screen size.
        Text = string.Format(Localizer.Translate("preview.titleFmt"), _main.ScreenSize.Width, _main.ScreenSize.Height);
        _lblZoom.Text = Localizer.Translate("preview.zoomLabel");
        _btnClear.Text = Localizer.Translate("preview.clearScreen");
        _btnEditor.Text = Localizer.Translate(_editor.Visible ? "preview.editorClose" : "preview.editorOpen");
        PixelDraw.Text = Localizer.Translate("preview.pixelDraw");
        _btnInsertText.Text = Localizer.Translate("preview.insertText");
        _btnFont.Text = Localizer.Translate("preview.font");
        _btnL.Text = Localizer.Translate("preview.alignL");
        _btnC.Text = Localizer.Translate("preview.alignC");
        _btnR.Text = Localizer.Translate("preview.alignR");
        _btnDelete.Text = Localizer.Translate("preview.delete");
        _btnSave.Text = Localizer.Translate("save");
        _btnOpen.Text = Localizer.Translate("open");
        MainForm.RelabelItems(Zoom);
        MainForm.RelabelItems(PixelColor);
    }
}
