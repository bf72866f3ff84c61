/*
 * Keeps one fixed-size 32-bit ARGB bitmap as a simulated screen and draws parsed packets onto it
 * by writing pixels through pointers while the bitmap is locked. Render parses a packet and takes
 * one of three paths: a full-screen fill that drops all stored state; a numbered section, whose
 * old and new areas are cleared, repainted with stored primitives and then filled with laid-out
 * text; or section-less primitives, which are drawn and kept so later section clears can repaint
 * them. PrepareSection, RenderScrollFrame and RenderBlank let a caller step through scroll frames
 * on the same canvas and section map. Every drawing helper clips to the canvas. Each method
 * returns the same _canvas instance, so callers hold the live bitmap that later calls keep
 * changing.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace GD500Simulator;

internal class PreviewRenderer
{
    /// <summary>
    /// Logical canvas size, fixed at construction and used by every drawing helper as the clip
    /// bounds.
    /// </summary>
    private readonly int _w, _h;
    /// <summary>
    /// The single bitmap that every Render method draws into and returns. It is never replaced, so
    /// each frame is built on top of the previous one.
    /// </summary>
    private Bitmap _canvas;

    /// <summary>
    /// Primitives from section-less packets. They are stored so that the parts under a cleared
    /// section can be repainted. Only a full-screen fill or Reset empties these lists.
    /// </summary>
    private readonly List<RectCmd> _persistentRects           = new();
    private readonly List<FillRectCmd> _persistentFills       = new();
    private readonly List<HLineCmd> _persistentHLines         = new();
    private readonly List<VLineCmd> _persistentVLines         = new();
    private readonly List<CircleCmd> _persistentCircles       = new();
    /// <summary>
    /// Maps a section number to its last bounds (x0, y0, x1, y1), with x1 and y1 exclusive. When a
    /// section is redrawn with different bounds, its old area is cleared first, so no stale text
    /// stays outside the new area.
    /// </summary>
    private readonly Dictionary<int, (int, int, int, int)> _sectionAreas = new();

    public PreviewRenderer(int logicalWidth, int logicalHeight)
    {
        // Clamped to at least 1 because the Bitmap constructor throws on a zero or negative size.
        _w = Math.Max(1, logicalWidth);
        _h = Math.Max(1, logicalHeight);
        _canvas = new Bitmap(_w, _h, PixelFormat.Format32bppArgb);
        // A new 32bpp ARGB bitmap starts fully transparent, so it is painted opaque black to match
        // every other cleared area.
        ClearBitmap(_canvas);
    }

    public void Reset()
    {
        ClearAllPersistent();
        _sectionAreas.Clear();
        ClearBitmap(_canvas);
    }

    private void ClearAllPersistent()
    {
        _persistentRects.Clear();
        _persistentFills.Clear();
        _persistentHLines.Clear();
        _persistentVLines.Clear();
        _persistentCircles.Clear();
    }

    /// <summary>
    /// Fills the whole bitmap with opaque black. It treats the locked buffer as Width*Height
    /// contiguous ints, which holds for 32bpp because each row is already a multiple of four bytes
    /// and needs no padding.
    /// </summary>
    private static void ClearBitmap(Bitmap bmp)
    {
        var data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height),
            ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        try
        {
            unsafe
            {
                int* ptr = (int*)data.Scan0;
                int total = bmp.Width * bmp.Height;
                for (int i = 0; i < total; i++)
                    ptr[i] = unchecked((int)0xFF000000);
            }
        }
        finally { bmp.UnlockBits(data); }
    }

    /// <summary>
    /// Repaints stored primitives inside the half-open rectangle [clearX0, clearX1) × [clearY0,
    /// clearY1) after it has been cleared. Fills and straight lines are cut to the rectangle.
    /// Outlines and circles are only tested for overlap and then drawn whole, which rewrites their
    /// pixels outside the rectangle in the same colour. Fills go first so outlines, lines and
    /// circles land on top of them.
    /// </summary>
    private void RedrawPersistentPrimitives(BitmapData bd,
                                             int clearX0, int clearY0, int clearX1, int clearY1)
    {
        foreach (var f in _persistentFills)
        {
            // Intersection of the fill with the cleared area. For example, a fill at X 10, W 20
            // (columns 10..29) against a clear from 25 to 40 gives ix 25 and ix1 30, so a
            // 5-pixel-wide strip is repainted.
            int ix = Math.Max(f.X, clearX0), iy = Math.Max(f.Y, clearY0);
            int ix1 = Math.Min(f.X + f.W, clearX1), iy1 = Math.Min(f.Y + f.H, clearY1);
            if (ix >= ix1 || iy >= iy1) continue;
            if (f.Dither)
                DrawFillRectDither(bd, ix, iy, ix1 - ix, iy1 - iy, f.ColorIdx);
            else
                DrawFillRect(bd, ix, iy, ix1 - ix, iy1 - iy, f.ColorIdx);
        }

        foreach (var r in _persistentRects)
        {
            // Skips outlines lying wholly outside the area. An outline at X 0, W 10 ends at column
            // 9, so a clear starting at x 10 skips it.
            if (r.X + r.W <= clearX0 || r.X >= clearX1 || r.Y + r.H <= clearY0 || r.Y >= clearY1) continue;
            DrawRect(bd, r.X, r.Y, r.W, r.H, r.ColorIdx);
        }

        foreach (var h in _persistentHLines)
        {
            // A horizontal line is one pixel tall, so it matters only when its row lies inside the
            // cleared band.
            if (h.Y < clearY0 || h.Y >= clearY1) continue;
            int ix = Math.Max(h.X, clearX0), ix1 = Math.Min(h.X + h.Width, clearX1);
            if (ix < ix1) DrawHLine(bd, ix, h.Y, ix1 - ix, h.ColorIdx);
        }

        foreach (var v in _persistentVLines)
        {
            if (v.X < clearX0 || v.X >= clearX1) continue;
            int iy0 = Math.Max(v.Y, clearY0), iy1 = Math.Min(v.Y + v.Length, clearY1);
            if (iy0 < iy1) DrawVLine(bd, v.X, iy0, iy1 - iy0, v.ColorIdx);
        }

        foreach (var c in _persistentCircles)
        {
            // Bounding-box overlap test on centre ± radius. An overlapping circle is redrawn in
            // full.
            if (c.X + c.Radius < clearX0 || c.X - c.Radius >= clearX1 ||
                c.Y + c.Radius < clearY0 || c.Y - c.Radius >= clearY1) continue;
            DrawCircle(bd, c.X, c.Y, c.Radius, c.ColorIdx, c.Filled);
        }
    }

    /// <summary>
    /// Clears a half-open rectangle to opaque black. The rectangle is first clamped to the canvas,
    /// so callers can pass section bounds that run past the edges or are empty. Each row is
    /// addressed through Stride because only part of the row is written.
    /// </summary>
    private void ClearRegion(BitmapData bd, int x0, int y0, int x1, int y1)
    {
        int cx0 = Math.Max(0, x0), cx1 = Math.Min(_w, x1);
        int cy0 = Math.Max(0, y0), cy1 = Math.Min(_h, y1);
        if (cx0 >= cx1 || cy0 >= cy1) return;

        unsafe
        {
            for (int py = cy0; py < cy1; py++)
            {
                int* row = (int*)((byte*)bd.Scan0 + py * bd.Stride) + cx0;
                for (int px = cx0; px < cx1; px++)
                    *row++ = unchecked((int)0xFF000000);
            }
        }
    }

    /// <summary>
    /// Blank or unparsable packets leave the canvas untouched and return it as it is.
    /// </summary>
    public Bitmap Render(string packet)
    {
        if (string.IsNullOrWhiteSpace(packet)) return _canvas;
        var cmd = PacketParser.Parse(packet);
        if (cmd == null) return _canvas;

        // A fill command takes precedence over everything else in the packet. It paints the whole
        // screen and discards stored primitives and section bounds, because everything they
        // covered is now overwritten.
        if (cmd.FillColorIndex >= 0)
        {
            ClearAllPersistent();
            _sectionAreas.Clear();
            var fillData = _canvas.LockBits(new Rectangle(0, 0, _w, _h),
                ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            try { DrawFillRect(fillData, 0, 0, _w, _h, cmd.FillColorIndex); }
            finally { _canvas.UnlockBits(fillData); }
            return _canvas;
        }

        var bd = _canvas.LockBits(new Rectangle(0, 0, _w, _h),
            ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
        try
        {
            // Section path. An EndX or EndY of 0 means the canvas's right or bottom edge, so
            // StartX 0 with EndX 0 on a 256-wide canvas spans 0..256.
            if (cmd.Section >= 0)
            {
                int sx0 = cmd.StartX;
                int sx1 = cmd.EndX == 0 ? _w : cmd.EndX;
                int sy0 = cmd.StartY;
                int sy1 = cmd.EndY == 0 ? _h : cmd.EndY;

                // When a line number is present, a section whose bottom passes the canvas is
                // dropped before anything is cleared or recorded. The finally block still unlocks
                // the bitmap on this early return.
                if (cmd.LineNum >= 0 && sy1 > _h) return _canvas;

                // Clearing the section's previous bounds first matters when it moves or shrinks.
                // Otherwise its old text would stay visible outside the new area.
                if (_sectionAreas.TryGetValue(cmd.Section, out var oldBounds))
                {
                    ClearRegion(bd, oldBounds.Item1, oldBounds.Item2, oldBounds.Item3, oldBounds.Item4);
                    RedrawPersistentPrimitives(bd, oldBounds.Item1, oldBounds.Item2, oldBounds.Item3, oldBounds.Item4);
                }
                // The new area is then cleared. Both clears repaint stored primitives, so
                // section-less graphics survive under the section.
                ClearRegion(bd, sx0, sy0, sx1, sy1);
                RedrawPersistentPrimitives(bd, sx0, sy0, sx1, sy1);

                // The packet's own primitives are drawn after clearing and before the text, so the
                // text ends up on top. They are not stored, so the next clear of this section
                // erases them.
                DrawPrimitives(bd, cmd);
                // Recorded after drawing so the next packet for this section knows which area to
                // clear.
                _sectionAreas[cmd.Section] = (sx0, sy0, sx1, sy1);

                int textY = sy0;
                int textBottom = sy1;
                // AlignV 1 centres a single text line vertically and 2 aligns it to the bottom. If
                // the line is taller than the section, the text stays at the top. For a section
                // spanning y 0..64 with lineH 32 and AlignV 1, textY is 16 and textBottom is 48.
                if (cmd.AlignV != 0)
                {
                    // Line height per FontSize, with 16 for sizes not listed. This table is kept
                    // separately from the ones in CalcTextWidth and RenderText.
                    int lineH = cmd.FontSize == 10 ? 56 :
                                cmd.FontSize == 11 ? 64 :
                                cmd.FontSize == 12 ? 41 :
                                cmd.FontSize == 13 || cmd.FontSize == 14 ? 32 :
                                cmd.FontSize == 1 ? 8 :
                                cmd.FontSize == 4 || cmd.FontSize == 6 ? 32 :
                                cmd.FontSize == 8 || cmd.FontSize == 9 ? 24 : 16;
                    int regionH = sy1 - sy0;
                    if (lineH <= regionH)
                    {
                        if (cmd.AlignV == 1) textY = sy0 + (regionH - lineH) / 2;
                        else if (cmd.AlignV == 2) textY = sy1 - lineH;
                        // Narrowing the bottom to exactly one line makes RenderText stop instead
                        // of wrapping into a second row.
                        textBottom = textY + lineH;
                    }
                }

                float justifyGap = 0f;
                // Justify spreads the leftover width evenly over the gaps between drawn
                // characters, and is not applied when ScrollMode is 1. With a region 100 wide,
                // text 64 wide and 5 characters, each gap is 36 / 4 = 9 pixels.
                if (cmd.AlignJustify == 1 && cmd.ScrollMode != 1)
                {
                    int textW  = CalcTextWidth(cmd);
                    int charCnt = CalcCharCount(cmd);
                    int regionW = sx1 - sx0;
                    if (textW < regionW && charCnt > 1)
                        justifyGap = (float)(regionW - textW) / (charCnt - 1);
                }

                // int.MinValue means no fixed start, so RenderText picks x from justify or AlignH.
                RenderText(bd, cmd, sx0, textY, sx1, textBottom, int.MinValue, justifyGap);
            }
            else
            {
                // Section-less packet: primitives are drawn and stored for later repaints, and no
                // text is drawn on this path.
                DrawPrimitives(bd, cmd);
                foreach (var r in cmd.Rectangles) _persistentRects.Add(r);
                foreach (var f in cmd.FillRects) _persistentFills.Add(f);
                foreach (var h in cmd.HLines) _persistentHLines.Add(h);
                foreach (var v in cmd.VLines) _persistentVLines.Add(v);
                foreach (var c in cmd.Circles) _persistentCircles.Add(c);
            }
        }
        finally
        {
            _canvas.UnlockBits(bd);
        }

        return _canvas;
    }

    /// <summary>
    /// Draws outlines, fills, horizontal lines, vertical lines and then circles, so a fill in the
    /// same packet covers any outline beneath it.
    /// </summary>
    private void DrawPrimitives(BitmapData bd, TextDisplayCommand cmd)
    {
        foreach (var r in cmd.Rectangles)
            DrawRect(bd, r.X, r.Y, r.W, r.H, r.ColorIdx);
        foreach (var f in cmd.FillRects)
        {
            if (f.Dither)
                DrawFillRectDither(bd, f.X, f.Y, f.W, f.H, f.ColorIdx);
            else
                DrawFillRect(bd, f.X, f.Y, f.W, f.H, f.ColorIdx);
        }
        foreach (var h in cmd.HLines)
            DrawHLine(bd, h.X, h.Y, h.Width, h.ColorIdx);
        foreach (var v in cmd.VLines)
            DrawVLine(bd, v.X, v.Y, v.Length, v.ColorIdx);
        foreach (var c in cmd.Circles)
            DrawCircle(bd, c.X, c.Y, c.Radius, c.ColorIdx, c.Filled);
    }

    /// <summary>
    /// Outline of a w×h box whose right and bottom edges sit at x+w-1 and y+h-1. Each edge is
    /// clipped by the raw line helpers.
    /// </summary>
    private void DrawRect(BitmapData bd, int x, int y, int w, int h, int ci)
    {
        int argb = Mina2FontRenderer.GetColor(ci).ToArgb();
        DrawHLineRaw(bd, x,         y,         w, argb);
        DrawHLineRaw(bd, x,         y + h - 1, w, argb);
        DrawVLineRaw(bd, x,         y,         h, argb);
        DrawVLineRaw(bd, x + w - 1, y,         h, argb);
    }

    /// <summary>
    /// Fills one clipped horizontal line per row. Rows off the canvas are dropped inside
    /// DrawHLineRaw.
    /// </summary>
    private void DrawFillRect(BitmapData bd, int x, int y, int w, int h, int ci)
    {
        int argb = Mina2FontRenderer.GetColor(ci).ToArgb();
        for (int row = 0; row < h; row++)
            DrawHLineRaw(bd, x, y + row, w, argb);
    }

    /// <summary>
    /// Checkerboard pattern: pixels where px+row is odd are black and the others take the colour.
    /// The parity uses canvas coordinates, not the rectangle origin, so the pattern still lines up
    /// when RedrawPersistentPrimitives repaints only a clipped part.
    /// </summary>
    private void DrawFillRectDither(BitmapData bd, int x, int y, int w, int h, int ci)
    {
        int fgArgb = Mina2FontRenderer.GetColor(ci).ToArgb();
        int bgArgb = unchecked((int)0xFF000000);
        int x0 = Math.Max(0, x), y0 = Math.Max(0, y);
        int x1 = Math.Min(_w, x + w), y1 = Math.Min(_h, y + h);
        unsafe
        {
            for (int row = y0; row < y1; row++)
            {
                // The row pointer carries no x offset because ptr[px] is indexed by absolute
                // column.
                int* ptr = (int*)((byte*)bd.Scan0 + row * bd.Stride);
                for (int px = x0; px < x1; px++)
                    ptr[px] = ((px + row) & 1) == 1 ? bgArgb : fgArgb;
            }
        }
    }

    private void DrawHLine(BitmapData bd, int x, int y, int w, int ci)
        => DrawHLineRaw(bd, x, y, w, Mina2FontRenderer.GetColor(ci).ToArgb());

    private void DrawVLine(BitmapData bd, int x, int y, int len, int ci)
        => DrawVLineRaw(bd, x, y, len, Mina2FontRenderer.GetColor(ci).ToArgb());

    private unsafe void DrawHLineRaw(BitmapData bd, int x, int y, int w, int argb)
    {
        // The unsigned cast rejects a negative y and a y at or past _h in one comparison, since -1
        // becomes 4294967295.
        if ((uint)y >= (uint)_h) return;
        // Clips the span to [0, _w). The end x + w is exclusive.
        int x0 = Math.Max(0, x), x1 = Math.Min(_w, x + w);
        if (x0 >= x1) return;
        int* row = (int*)((byte*)bd.Scan0 + y * bd.Stride);
        for (int px = x0; px < x1; px++) row[px] = argb;
    }

    private unsafe void DrawVLineRaw(BitmapData bd, int x, int y, int len, int argb)
    {
        // Same unsigned test for the column. Rows are then clipped to [0, _h) using the exclusive
        // end y + len.
        if ((uint)x >= (uint)_w) return;
        int y0 = Math.Max(0, y), y1 = Math.Min(_h, y + len);
        for (int py = y0; py < y1; py++)
            *(int*)((byte*)bd.Scan0 + py * bd.Stride + x * 4) = argb;
    }

    /// <summary>
    /// Midpoint circle algorithm: walks one octant from (0, r) using the decision value d and
    /// mirrors each point eight ways, or draws horizontal spans when filled. For r = 2, d starts at
    /// -1, giving (0,2); then d becomes 5 and gives (1,2); then py drops to 1 and the loop ends at
    /// px 2.
    /// </summary>
    private void DrawCircle(BitmapData bd, int cx, int cy, int r, int ci, bool filled)
    {
        if (r <= 0) return;
        int argb = Mina2FontRenderer.GetColor(ci).ToArgb();
        int px = 0, py = r, d = 3 - 2 * r;

        while (px <= py)
        {
            if (filled)
            {
                // Each span is 2*py wide starting at cx - py, so it covers cx-py to cx+py-1.
                DrawHLineRaw(bd, cx - py, cy + px, 2 * py, argb);
                DrawHLineRaw(bd, cx - py, cy - px, 2 * py, argb);
                // At px 0 these spans would be zero wide, so they are skipped.
                if (px != 0)
                {
                    DrawHLineRaw(bd, cx - px, cy + py, 2 * px, argb);
                    DrawHLineRaw(bd, cx - px, cy - py, 2 * px, argb);
                }
            }
            else
            {
                SetPixelSafe(bd, cx + px, cy + py, argb);
                SetPixelSafe(bd, cx - px, cy + py, argb);
                SetPixelSafe(bd, cx + px, cy - py, argb);
                SetPixelSafe(bd, cx - px, cy - py, argb);
                SetPixelSafe(bd, cx + py, cy + px, argb);
                SetPixelSafe(bd, cx - py, cy + px, argb);
                SetPixelSafe(bd, cx + py, cy - px, argb);
                SetPixelSafe(bd, cx - py, cy - px, argb);
            }

            // A negative d keeps py. Otherwise the step also moves one row inward.
            if (d < 0) d += 4 * px + 6;
            else { d += 4 * (px - py) + 10; py--; }
            px++;
        }
    }

    private unsafe void SetPixelSafe(BitmapData bd, int x, int y, int argb)
    {
        // Writes a single pixel only when it lies on the canvas, using the same unsigned bounds
        // test.
        if ((uint)x >= (uint)_w || (uint)y >= (uint)_h) return;
        *(int*)((byte*)bd.Scan0 + y * bd.Stride + x * 4) = argb;
    }

    /// <summary>
    /// Counts the characters that get drawn. It skips /C codes with a valid colour char and the /F
    /// codes that rendering consumes (/F0 to /F9, /FA and /FB), and the result sets the number of
    /// justify gaps.
    /// </summary>
    public int CalcCharCount(TextDisplayCommand cmd)
    {
        int count = 0;
        string msg = cmd.Message;
        int i = 0;
        while (i < msg.Length)
        {
            // A code needs two characters after the slash, so a '/' near the end of the message
            // counts as ordinary text. A '/C' followed by an unrecognised colour character counts
            // all three characters.
            if (i + 2 < msg.Length && msg[i] == '/')
            {
                if (msg[i + 1] == 'C' && PacketParser.ParseColorChar(msg[i + 2]) >= 0) { i += 3; continue; }
                if (msg[i + 1] == 'F' && (msg[i + 2] >= '0' && msg[i + 2] <= '9' || msg[i + 2] == 'A' || msg[i + 2] == 'B')) { i += 3; continue; }
            }
            count++;
            i++;
        }
        return count;
    }

    /// <summary>
    /// Sums the pixel advances of the drawn characters, for AlignH and justify. Sizes 11 to 14 take
    /// advances from FndFontData. Other sizes use a fixed narrow advance, with the wide advance for
    /// Hangul syllables. Colour and font codes are skipped under the same rules as in RenderText.
    /// </summary>
    public int CalcTextWidth(TextDisplayCommand cmd)
    {
        bool isFnd = cmd.FontSize >= 11 && cmd.FontSize <= 14;
        int asciiAdv = isFnd ? 0 :
                       cmd.FontSize == 1 ? 6 : cmd.FontSize == 2 ? 7 : cmd.FontSize == 3 ? 8 :
                       cmd.FontSize == 5 ? 16 : cmd.FontSize == 6 ? 32 : cmd.FontSize == 8 ? 12 :
                       cmd.FontSize == 9 ? 14 : cmd.FontSize == 10 ? 28 : 16;
        int koAdv = isFnd ? FndFontData.GetFont(cmd.FontSize).FallbackAdvance :
                    cmd.FontSize == 1 ? 6 : cmd.FontSize == 2 ? 14 :
                    cmd.FontSize == 3 ? 16 : cmd.FontSize == 5 ? 16 : cmd.FontSize == 8 ? 24 :
                    cmd.FontSize == 9 ? 14 : cmd.FontSize == 10 ? 56 : 32;

        // Used only to decide whether a /F switch applies, because a switch takes effect only when
        // the new size has the same line height. Starting at size 3 (16), /F3 maps to size 5 (16)
        // and applies, while /F0 maps to size 2 (14) and is ignored.
        int lineHeight = cmd.FontSize == 10 ? 56 : cmd.FontSize == 11 ? 64 :
                         cmd.FontSize == 12 ? 41 : cmd.FontSize == 13 || cmd.FontSize == 14 ? 32 :
                         cmd.FontSize == 1 ? 8 :
                         cmd.FontSize == 2 ? 14 : cmd.FontSize == 3 || cmd.FontSize == 5 ? 16 :
                         cmd.FontSize == 8 || cmd.FontSize == 9 ? 24 : 32;

        int totalW = 0;
        string msg = cmd.Message;
        int i = 0;

        while (i < msg.Length)
        {
            if (i + 2 < msg.Length && msg[i] == '/' && msg[i + 1] == 'C')
            {
                int ci = PacketParser.ParseColorChar(msg[i + 2]);
                if (ci >= 0) { i += 3; continue; }
            }
            if (i + 2 < msg.Length && msg[i] == '/' && msg[i + 1] == 'F')
            {
                char fc = msg[i + 2];
                if (fc >= '0' && fc <= '9' || fc == 'A' || fc == 'B')
                {
                    int fi = char.IsDigit(fc) ? fc - '0' : fc - 'A' + 10;
                    // Maps the code digit to a font size. The digits 5, 8 and 9 and the letters A
                    // and B map to -1 and change nothing, but all of these codes are still
                    // consumed.
                    int newFontSize = fi switch { 7 => 9, 6 => 8, 4 => 6, 3 => 5, 2 => 4, 1 => 3, 0 => 2, _ => -1 };
                    if (newFontSize > 0)
                    {
                        int newLineHeight = newFontSize switch { 5 or 3 => 16, 2 => 14, 8 or 9 => 24, _ => 32 };
                        if (newLineHeight == lineHeight)
                        {
                            if (newFontSize == 2) { asciiAdv = 7; koAdv = 14; }
                            else if (newFontSize == 3) { asciiAdv = 8; koAdv = 16; }
                            else if (newFontSize == 5) { asciiAdv = 16; koAdv = 16; }
                            else if (newFontSize == 6) { asciiAdv = 32; koAdv = 32; }
                            else if (newFontSize == 8) { asciiAdv = 12; koAdv = 24; }
                            else if (newFontSize == 9) { asciiAdv = 14; koAdv = 14; }
                            else { asciiAdv = 16; koAdv = 32; }
                        }
                    }
                    i += 3; continue;
                }
            }
            char c = msg[i];
            // The Hangul syllables block U+AC00 to U+D7A3 takes the wide advance. Any other
            // character uses the narrow one.
            int adv = isFnd ? FndFontData.GetAdvance(cmd.FontSize, c)
                            : (c >= 0xAC00 && c <= 0xD7A3) ? koAdv : asciiAdv;
            totalW += adv;
            i++;
        }
        return totalW;
    }

    /// <summary>
    /// Clears the section's previous area, repaints stored primitives there and records the new
    /// bounds without drawing, so scroll frames can follow. It does not clear the new bounds,
    /// because RenderScrollFrame clears them on every frame. A negative section is ignored.
    /// </summary>
    public void PrepareSection(TextDisplayCommand cmd)
    {
        if (cmd.Section < 0) return;
        int x0 = cmd.StartX;
        int x1 = cmd.EndX == 0 ? _w : cmd.EndX;
        int y0 = cmd.StartY;
        int y1 = cmd.EndY == 0 ? _h : cmd.EndY;

        var bd = _canvas.LockBits(new Rectangle(0, 0, _w, _h),
            ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
        try
        {
            if (_sectionAreas.TryGetValue(cmd.Section, out var old))
            {
                ClearRegion(bd, old.Item1, old.Item2, old.Item3, old.Item4);
                RedrawPersistentPrimitives(bd, old.Item1, old.Item2, old.Item3, old.Item4);
            }
        }
        finally { _canvas.UnlockBits(bd); }

        _sectionAreas[cmd.Section] = (x0, y0, x1, y1);
    }

    /// <summary>
    /// Draws one scroll frame with the text starting at sx1 - scrollOffset. Offset 0 starts at the
    /// right edge, so nothing is drawn, and larger offsets move the text left. The glyphs are
    /// clipped to the section, the area the next frame clears. Primitives are redrawn but neither
    /// stored nor recorded as section bounds.
    /// </summary>
    public Bitmap RenderScrollFrame(TextDisplayCommand cmd, int scrollOffset)
    {
        var bd = _canvas.LockBits(new Rectangle(0, 0, _w, _h),
            ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
        try
        {
            int sx0 = cmd.StartX, sx1 = cmd.EndX == 0 ? _w : cmd.EndX;
            int sy0 = cmd.StartY, sy1 = cmd.EndY == 0 ? _h : cmd.EndY;
            ClearRegion(bd, sx0, sy0, sx1, sy1);
            RedrawPersistentPrimitives(bd, sx0, sy0, sx1, sy1);
            DrawPrimitives(bd, cmd);
            // The clip is static state shared with the font renderer. It is reset to null in
            // finally, so later drawing is not clipped even if rendering the text throws.
            Mina2FontRenderer.Clip = Rectangle.FromLTRB(sx0, sy0, sx1, sy1);
            // Passing textStartX makes RenderText ignore alignment and justify, and stop at the
            // right edge instead of wrapping.
            RenderText(bd, cmd, sx0, sy0, sx1, sy1, textStartX: sx1 - scrollOffset);
        }
        finally { Mina2FontRenderer.Clip = null; _canvas.UnlockBits(bd); }
        return _canvas;
    }

    /// <summary>
    /// Only clears the section area to black. Stored primitives are not repainted and no bounds are
    /// recorded.
    /// </summary>
    public Bitmap RenderBlank(TextDisplayCommand cmd)
    {
        var bd = _canvas.LockBits(new Rectangle(0, 0, _w, _h),
            ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
        try
        {
            int sx0 = cmd.StartX, sx1 = cmd.EndX == 0 ? _w : cmd.EndX;
            int sy0 = cmd.StartY, sy1 = cmd.EndY == 0 ? _h : cmd.EndY;
            ClearRegion(bd, sx0, sy0, sx1, sy1);
        }
        finally { _canvas.UnlockBits(bd); }
        return _canvas;
    }

    /// <summary>
    /// Lays out the message from left to right. It consumes /C colour codes and /F font switches.
    /// Rows wrap by charHeight when x reaches endX, except for scroll frames and justified text,
    /// and layout stops once a row starts at or below endY.
    /// </summary>
    private void RenderText(BitmapData bd, TextDisplayCommand cmd,
                             int startX, int startY, int endX, int endY,
                             int textStartX = int.MinValue,
                             float charGap = 0f)
    {
        int fs = cmd.FontSize;
        int charWidth, koCharWidth, charHeight;
        // Narrow width, Hangul width and row height for each size. Sizes 11 to 13 have a narrow
        // width of 0 because their ASCII advances come from FndFontData.
        if (fs == 1) { charWidth = 6; koCharWidth = 6; charHeight = 8; }
        else if (fs == 2) { charWidth = 7; koCharWidth = 14; charHeight = 14; }
        else if (fs == 3) { charWidth = 8; koCharWidth = 16; charHeight = 16; }
        else if (fs == 5) { charWidth = 16; koCharWidth = 16; charHeight = 16; }
        else if (fs == 6) { charWidth = 32; koCharWidth = 32; charHeight = 32; }
        else if (fs == 8) { charWidth = 12; koCharWidth = 24; charHeight = 24; }
        else if (fs == 9) { charWidth = 14; koCharWidth = 14; charHeight = 24; }
        else if (fs == 10) { charWidth = 28; koCharWidth = 56; charHeight = 56; }
        else if (fs == 11) { charWidth = 0;  koCharWidth = 16; charHeight = 64; }
        else if (fs == 12) { charWidth = 0;  koCharWidth = 12; charHeight = 41; }
        else if (fs == 13) { charWidth = 0;  koCharWidth = 10; charHeight = 32; }
        else if (fs == 14) { charWidth = 16; koCharWidth = 16; charHeight = 32; }
        else { charWidth = 16; koCharWidth = 32; charHeight = 32; }

        int x;
        // Start position, in order of priority: a fixed start for scroll frames, the left edge for
        // justified text, then AlignH 1 to centre or 2 to right-align when the text fits, and
        // otherwise the left edge. In a region 0..128 with text 64 wide, AlignH 1 gives x 32.
        if (textStartX != int.MinValue)
            x = textStartX;
        else if (charGap > 0f)
            x = startX;
        else if (cmd.AlignH != 0)
        {
            int textW = CalcTextWidth(cmd);
            int regionW = endX - startX;

            if (cmd.AlignH == 1 && textW < regionW)
                x = startX + (regionW - textW) / 2;
            else if (cmd.AlignH == 2 && textW < regionW)
                x = endX - textW;
            else
                x = startX;
        }
        else
            x = startX;
        float gapToAdd = 0f;
        int y = startY;
        int curColor = cmd.ColorIndex;

        var msg = cmd.Message;
        int i = 0;

        while (i < msg.Length)
        {
            if (i + 2 < msg.Length && msg[i] == '/' && msg[i + 1] == 'C')
            {
                int ci = PacketParser.ParseColorChar(msg[i + 2]);
                if (ci >= 0)
                {
                    curColor = ci;
                    i += 3;
                    continue;
                }
            }

            if (i + 2 < msg.Length && msg[i] == '/' && msg[i + 1] == 'F')
            {
                char fc = msg[i + 2];
                if (fc >= '0' && fc <= '9' || fc == 'A' || fc == 'B')
                {
                    int fi = char.IsDigit(fc) ? fc - '0' : fc - 'A' + 10;
                    int newFontSize = fi switch
                    {
                        7 => 9, 6 => 8, 4 => 6, 3 => 5, 2 => 4, 1 => 3, 0 => 2, _ => -1
                    };
                    if (newFontSize > 0)
                    {
                        int newLineHeight = newFontSize switch
                        {
                            5 or 3 => 16, 2 => 14, 8 or 9 => 24, _ => 32
                        };
                        // Compared with the current row height so a switch can never change the
                        // line height partway through a layout. A rejected switch is still
                        // consumed.
                        if (newLineHeight == charHeight)
                        {
                            fs = newFontSize;
                            if (fs == 2) { charWidth = 7; koCharWidth = 14; charHeight = 14; }
                            else if (fs == 3) { charWidth = 8; koCharWidth = 16; charHeight = 16; }
                            else if (fs == 5) { charWidth = 16; koCharWidth = 16; charHeight = 16; }
                            else if (fs == 6) { charWidth = 32; koCharWidth = 32; charHeight = 32; }
                            else if (fs == 8) { charWidth = 12; koCharWidth = 24; charHeight = 24; }
                            else if (fs == 9) { charWidth = 14; koCharWidth = 14; charHeight = 24; }
                            else { charWidth = 16; koCharWidth = 32; charHeight = 32; }
                        }
                    }
                    i += 3;
                    continue;
                }
            }

            char curChar = msg[i];
            bool isNarrow = curChar < 128;
            bool isFnd = fs == 11 || fs == 12 || fs == 13 || fs == 14;
            // ASCII characters on sizes 11 to 14 take their advance from FndFontData, and other
            // ASCII characters use charWidth. Non-ASCII characters use koCharWidth on sizes 11 to
            // 14 or when they are Hangul, and charWidth otherwise.
            int adv = isNarrow && isFnd ? FndFontData.GetAdvance(fs, curChar) : isNarrow ? charWidth : ((isFnd || (curChar >= 0xAC00 && curChar <= 0xD7A3)) ? koCharWidth : charWidth);

            // The wrap check comes before drawing, so a character that starts just left of endX is
            // drawn even if it runs past that edge.
            if (x >= endX)
            {
                if (textStartX != int.MinValue || charGap > 0f) break;
                x = startX;
                y += charHeight;
            }

            if (y >= endY) break;

            // Characters that end at or left of startX, as in the early part of a scroll frame,
            // are not drawn but still advance x.
            bool isVisible = (x + adv > startX) && (y < endY);

            if (isVisible)
            {
                if (curChar < 128)
                {
                    if (fs == 11 || fs == 12 || fs == 13 || fs == 14)
                        Mina2FontRenderer.DrawFndChar(bd, _w, _h, x, y, curChar, curColor, FndFontData.GetFont(fs));
                    else
                    {
                        // Control characters below 0x20 are not drawn but still take up their
                        // advance.
                        if (curChar >= 0x20 && curChar <= 0x7F)
                        {
                            if (fs == 1)
                                Mina2FontRenderer.DrawAdafruit5x7(bd, _w, _h, x, y, (byte)curChar, curColor);
                            else if (fs == 2)
                                Mina2FontRenderer.DrawAscii7x14(bd, _w, _h, x, y, (byte)curChar, curColor);
                            else if (fs == 3)
                                Mina2FontRenderer.DrawAscii8x16(bd, _w, _h, x, y, (byte)curChar, curColor);
                            else if (fs == 5)
                                Mina2FontRenderer.DrawMina1_16x16(bd, _w, _h, x, y, (byte)curChar, curColor);
                            else if (fs == 6)
                                Mina2FontRenderer.DrawMina1_32x32(bd, _w, _h, x, y, (byte)curChar, curColor);
                            else if (fs == 8)
                                Mina2FontRenderer.DrawAscii12x24(bd, _w, _h, x, y, (byte)curChar, curColor);
                            else if (fs == 9)
                                Mina2FontRenderer.DrawMina1_14x24(bd, _w, _h, x, y, (byte)curChar, curColor);
                            else if (fs == 10)
                                Mina2FontRenderer.DrawAscii28x56(bd, _w, _h, x, y, (byte)curChar, curColor);
                            else
                                Mina2FontRenderer.DrawAscii16x32(bd, _w, _h, x, y, (byte)curChar, curColor);
                        }
                    }
                }
                else
                {
                    // Hangul is drawn only at sizes that have a Hangul glyph routine. Sizes 1, 5,
                    // 6 and 9 and sizes 11 to 14 leave a blank of the same advance.
                    if (curChar >= 0xAC00 && curChar <= 0xD7A3)
                    {
                        if (fs == 2)
                            Mina2FontRenderer.DrawKr14x14(bd, _w, _h, x, y, curChar, curColor);
                        else if (fs == 3)
                            Mina2FontRenderer.DrawKr16x16(bd, _w, _h, x, y, curChar, curColor);
                        else if (fs == 8)
                            Mina2FontRenderer.DrawKr24x24(bd, _w, _h, x, y, curChar, curColor);
                        else if (fs == 10)
                            Mina2FontRenderer.DrawKr56x56(bd, _w, _h, x, y, curChar, curColor);
                        else if (fs != 1 && fs != 5 && fs != 6 && fs != 9 && !isFnd)
                            Mina2FontRenderer.DrawKr32x32(bd, _w, _h, x, y, curChar, curColor);
                    }
                    else if (fs != 1)
                    {
                        if (y < endY)
                            Mina2FontRenderer.DrawAscii8x16(bd, _w, _h, x, y, (byte)'?', curColor);
                    }
                }
            }
            else if (y >= endY)
            {
                break;
            }

            x += adv;
            // The fractional gap is accumulated so the rounding spreads out. A gap of 2.5 adds 2,
            // then 3, then 2, and so on.
            if (charGap > 0f)
            {
                gapToAdd += charGap;
                int gapInt = (int)gapToAdd;
                if (gapInt > 0) { x += gapInt; gapToAdd -= gapInt; }
            }
            i++;
        }
    }

    // ── 단일 문자 파싱 ───────────────────────────────────────
    private static int ParseHexChar(char c)
    {
        if (c >= '0' && c <= '9') return c - '0';
        if (c >= 'A' && c <= 'F') return 10 + (c - 'A');
        if (c >= 'a' && c <= 'f') return 10 + (c - 'a');
        return -1;
    }
}
