/*
 * Renders 1-bit glyphs from several font tables straight into locked 32-bit bitmap memory, one int
 * per pixel. Each Draw method rejects characters it has no glyph for, either by a code range check
 * or, for Hangul codes, a binary search that returns -1. It resolves the palette colour once
 * through GetColor, walks the glyph's set bits, and passes each pixel to SetPixel. SetPixel drops
 * pixels outside the bitmap or the shared Clip rectangle. ColorMode and Clip are static fields
 * shared by every call, so callers must set them before drawing, and they stay in force for all
 * later draws. The caller must lock the bitmap in a 32-bit-per-pixel format, because pixels are
 * written as ints at Scan0 plus y times Stride.
 */
using System.Drawing;
using System.Drawing.Imaging;

namespace GD500Simulator;

/// <summary>
/// Draws bitmap-font glyphs straight into locked 32-bit BitmapData, one int per pixel. Pixels that
/// fall outside bmpW x bmpH, or outside Clip when it is set, are clipped, so glyphs may start
/// off-screen.
/// </summary>
static class Mina2FontRenderer
{
    // 색상 모드 (외부에서 설정)
    public static string ColorMode = "";

    // 글리프를 그릴 영역 (스크롤 프레임이 섹션으로 설정, null이면 비트맵 전체)
    public static Rectangle? Clip;

    // 0–7: 기본 8색 / 8–14: 어두운 버전 / 15 이후: 추가 색상
    public static readonly Color[] Colors =
    {
        Color.FromArgb(  0,   0,   0), //  0: 검정
        Color.FromArgb(255,   0,   0), //  1: 빨강
        Color.FromArgb(  0, 255,   0), //  2: 초록
        Color.FromArgb(255, 255,   0), //  3: 노랑
        Color.FromArgb(  0,   0, 255), //  4: 파랑
        Color.FromArgb(255,   0, 255), //  5: 마젠타
        Color.FromArgb(  0, 255, 255), //  6: 시안
        Color.FromArgb(255, 255, 255), //  7: 흰색

        Color.FromArgb(128,   0,   0), //  8: 어두운 빨강
        Color.FromArgb(  0, 128,   0), //  9: 어두운 초록
        Color.FromArgb(128, 128,   0), // 10: 어두운 노랑
        Color.FromArgb(  0,   0, 128), // 11: 어두운 파랑
        Color.FromArgb(128,   0, 128), // 12: 어두운 마젠타
        Color.FromArgb(  0, 128, 128), // 13: 어두운 시안
        Color.FromArgb(128, 128, 128), // 14: 어두운 회색

        Color.FromArgb(255, 128,   0), // 15: 주황
        Color.FromArgb(255,   0, 128), // 16: 핑크
        Color.FromArgb(128, 255,   0), // 17: 연두
        Color.FromArgb(128,   0, 255), // 18: 보라
        Color.FromArgb(  0, 255, 128), // 19: 민트
        Color.FromArgb(  0, 128, 255), // 20: 하늘색

        Color.FromArgb( 63,   0,   0), // 21: 아주 어두운 빨강
        Color.FromArgb(  0,  63,   0), // 22
        Color.FromArgb( 63,  63,   0), // 23
        Color.FromArgb(  0,   0,  63), // 24
        Color.FromArgb( 63,   0,  63), // 25
        Color.FromArgb(  0,  63,  63), // 26
        Color.FromArgb( 63,  63,  63), // 27
        Color.FromArgb(255,  63, 128), // 28
        Color.FromArgb(255, 128,  63), // 29
        Color.FromArgb( 63, 255, 128), // 30
        Color.FromArgb( 63, 128, 255), // 31
        Color.FromArgb(128, 255,  63), // 32
        Color.FromArgb(128,  63, 255), // 33
        Color.FromArgb(128,  63,   0), // 34
        Color.FromArgb(128,   0,  63), // 35
        Color.FromArgb( 63, 128,   0), // 36
        Color.FromArgb( 63,   0, 128), // 37
        Color.FromArgb(  0, 128,  63), // 38
        Color.FromArgb(  0,  63, 128), // 39

        // 40~63: 검정
        Color.FromArgb(0, 0, 0), Color.FromArgb(0, 0, 0), Color.FromArgb(0, 0, 0), Color.FromArgb(0, 0, 0), Color.FromArgb(0, 0, 0), Color.FromArgb(0, 0, 0),
        Color.FromArgb(0, 0, 0), Color.FromArgb(0, 0, 0), Color.FromArgb(0, 0, 0), Color.FromArgb(0, 0, 0), Color.FromArgb(0, 0, 0), Color.FromArgb(0, 0, 0),
        Color.FromArgb(0, 0, 0), Color.FromArgb(0, 0, 0), Color.FromArgb(0, 0, 0), Color.FromArgb(0, 0, 0), Color.FromArgb(0, 0, 0), Color.FromArgb(0, 0, 0),
        Color.FromArgb(0, 0, 0), Color.FromArgb(0, 0, 0), Color.FromArgb(0, 0, 0), Color.FromArgb(0, 0, 0), Color.FromArgb(0, 0, 0), Color.FromArgb(0, 0, 0),
    };

    /// <summary>
    /// 팔레트 색상 반환. 3BPP(8Color) 모드에서는 R/G/B 각 채널을 1비트(0/255)로 양자화함.
    /// </summary>
    public static Color GetColor(int colorIdx)
    {
        // Masking with 63 folds any int, negative ones included, into the 64-entry table, so
        // lookup never throws: 65 gives 1 (red) and -1 gives 63 (black).
        Color c = Colors[colorIdx & 63];
        // This is an exact string comparison, so any other mode, including the default empty
        // string, returns the palette colour unchanged.
        if (ColorMode == "3BPP(8Color)")
        {
            // Each channel is thresholded at 128. Dark red (128,0,0) becomes full red (255,0,0),
            // while very dark red (63,0,0) becomes black. In this mode entries 8–14 therefore look
            // like their bright counterparts, and entries 21–27 turn black.
            int r = c.R < 128 ? 0 : 255;
            int g = c.G < 128 ? 0 : 255;
            int b = c.B < 128 ? 0 : 255;
            return Color.FromArgb(r, g, b);
        }
        return c;
    }

    // --- 한글 글리프 조회 (이진 탐색) ---
    public static int FindKr16Index(ushort code)
    {
        // Binary search over the table's code field, which only works if Kr16x16 is sorted
        // ascending by Item1. It returns the entry index, or -1 when the code is absent; an empty
        // table makes hi -1, so the loop never runs.
        var arr = Mina2FontData.Kr16x16;
        int lo = 0, hi = arr.Length - 1;
        while (lo <= hi)
        {
            int mid = (lo + hi) / 2;
            ushort key = arr[mid].Item1;
            if (key == code) return mid;
            if (key < code) lo = mid + 1; else hi = mid - 1;
        }
        return -1;
    }

    /// <summary>
    /// Same search as FindKr16Index, run on the 32x32 table, which must also be sorted by code.
    /// </summary>
    public static int FindKr32Index(ushort code)
    {
        var arr = Mina2FontData.Kr32x32;
        int lo = 0, hi = arr.Length - 1;
        while (lo <= hi)
        {
            int mid = (lo + hi) / 2;
            ushort key = arr[mid].Item1;
            if (key == code) return mid;
            if (key < code) lo = mid + 1; else hi = mid - 1;
        }
        return -1;
    }

    /// <summary>
    /// Same search on the 14x14 table, with the same sorted-by-code requirement.
    /// </summary>
    public static int FindKr14Index(ushort code)
    {
        var arr = Mina2FontData.Kr14x14;
        int lo = 0, hi = arr.Length - 1;
        while (lo <= hi)
        {
            int mid = (lo + hi) / 2;
            ushort key = arr[mid].Item1;
            if (key == code) return mid;
            if (key < code) lo = mid + 1; else hi = mid - 1;
        }
        return -1;
    }

    /// <summary>
    /// Same search on the 24x24 table.
    /// </summary>
    public static int FindKr24Index(ushort code)
    {
        var arr = Mina2FontData.Kr24x24;
        int lo = 0, hi = arr.Length - 1;
        while (lo <= hi)
        {
            int mid = (lo + hi) / 2;
            ushort key = arr[mid].Item1;
            if (key == code) return mid;
            if (key < code) lo = mid + 1; else hi = mid - 1;
        }
        return -1;
    }

    /// <summary>
    /// Same search on the 56x56 table.
    /// </summary>
    public static int FindKr56Index(ushort code)
    {
        var arr = Mina2FontData.Kr56x56;
        int lo = 0, hi = arr.Length - 1;
        while (lo <= hi)
        {
            int mid = (lo + hi) / 2;
            ushort key = arr[mid].Item1;
            if (key == code) return mid;
            if (key < code) lo = mid + 1; else hi = mid - 1;
        }
        return -1;
    }

    // --- ASCII / 한글 글리프 렌더링 ---
    public static void DrawAscii7x14(BitmapData bd, int bmpW, int bmpH, int x, int y, byte ch, int colorIdx)
    {
        // Only printable ASCII 32–126 is drawn, and the table is indexed from the space character,
        // so ' ' is entry 0. This font stops at 126, unlike the 8x16 and larger ASCII fonts, which
        // also accept 127.
        if (ch < 32 || ch > 126) return;
        var bitmap = Mina2FontData.Ascii7x14[ch - 32];
        Color c = GetColor(colorIdx);
        // The colour is converted once per glyph rather than once per pixel. FromArgb with three
        // components gives alpha 255, so written pixels are opaque.
        int argb = c.ToArgb();
        for (int row = 0; row < 14; row++)
        {
            byte rowBits = bitmap[row];
            for (int col = 0; col < 7; col++)
            {
                // Rows are stored most significant bit first, so bit 7 is column 0. In the 7-wide
                // font bit 0 is never read; a row byte of 0x80 lights only the leftmost pixel.
                if ((rowBits & (1 << (7 - col))) != 0)
                    SetPixel(bd, bmpW, bmpH, x + col, y + row, argb);
            }
        }
    }

    public static void DrawKr14x14(BitmapData bd, int bmpW, int bmpH, int x, int y, ushort code, int colorIdx)
    {
        // A code missing from the table draws nothing, since the search returns -1.
        int idx = FindKr14Index(code);
        if (idx < 0) return;
        var bitmap = Mina2FontData.Kr14x14[idx].Item2;
        Color c = GetColor(colorIdx);
        int argb = c.ToArgb();
        for (int row = 0; row < 14; row++)
        {
            ushort rowBits = bitmap[row];
            for (int col = 0; col < 14; col++)
            {
                // The 14 columns come from bits 15 down to 2 of each ushort, so the two lowest
                // bits are ignored.
                if ((rowBits & (1 << (15 - col))) != 0)
                    SetPixel(bd, bmpW, bmpH, x + col, y + row, argb);
            }
        }
    }

    public static void DrawAscii8x16(BitmapData bd, int bmpW, int bmpH, int x, int y, byte ch, int colorIdx)
    {
        // This range includes 127, so the 8x16 table needs 96 entries for ch - 32 to stay in
        // bounds.
        if (ch < 32 || ch > 127) return;
        var bitmap = Mina2FontData.Ascii8x16[ch - 32];
        Color c = GetColor(colorIdx);
        int argb = c.ToArgb();

        for (int row = 0; row < 16; row++)
        {
            byte rowBits = bitmap[row];
            for (int col = 0; col < 8; col++)
            {
                if ((rowBits & (1 << (7 - col))) != 0)
                    SetPixel(bd, bmpW, bmpH, x + col, y + row, argb);
            }
        }
    }

    public static void DrawAscii16x32(BitmapData bd, int bmpW, int bmpH, int x, int y, byte ch, int colorIdx)
    {
        // Accepts 32–127, as the 8x16 font does.
        if (ch < 32 || ch > 127) return;
        var bitmap = Mina2FontData.Ascii16x32[ch - 32];
        Color c = GetColor(colorIdx);
        int argb = c.ToArgb();

        for (int row = 0; row < 32; row++)
        {
            ushort rowBits = bitmap[row];
            for (int col = 0; col < 16; col++)
            {
                // All 16 bits are used, with bit 15 as the leftmost column.
                if ((rowBits & (1 << (15 - col))) != 0)
                    SetPixel(bd, bmpW, bmpH, x + col, y + row, argb);
            }
        }
    }

    public static void DrawKr16x16(BitmapData bd, int bmpW, int bmpH, int x, int y, ushort code, int colorIdx)
    {
        int idx = FindKr16Index(code);
        if (idx < 0) return;
        var bitmap = Mina2FontData.Kr16x16[idx].Item2;
        Color c = GetColor(colorIdx);
        int argb = c.ToArgb();

        for (int row = 0; row < 16; row++)
        {
            ushort rowBits = bitmap[row];
            for (int col = 0; col < 16; col++)
            {
                if ((rowBits & (1 << (15 - col))) != 0)
                    SetPixel(bd, bmpW, bmpH, x + col, y + row, argb);
            }
        }
    }

    public static void DrawKr32x32(BitmapData bd, int bmpW, int bmpH, int x, int y, ushort code, int colorIdx)
    {
        // A code missing from the table draws nothing.
        int idx = FindKr32Index(code);
        if (idx < 0) return;
        var bitmap = Mina2FontData.Kr32x32[idx].Item2;
        Color c = GetColor(colorIdx);
        int argb = c.ToArgb();

        for (int row = 0; row < 32; row++)
        {
            uint rowBits = bitmap[row];
            for (int col = 0; col < 32; col++)
            {
                // The unsigned literal 1u is used because the shift reaches 31, which is the sign
                // bit of a signed int.
                if ((rowBits & (1u << (31 - col))) != 0)
                    SetPixel(bd, bmpW, bmpH, x + col, y + row, argb);
            }
        }
    }

    public static void DrawAscii12x24(BitmapData bd, int bmpW, int bmpH, int x, int y, byte ch, int colorIdx)
    {
        // Accepts 32–127 and indexes from the space character.
        if (ch < 32 || ch > 127) return;
        var bitmap = Mina2FontData.Ascii12x24[ch - 32];
        Color c = GetColor(colorIdx);
        int argb = c.ToArgb();

        for (int row = 0; row < 24; row++)
        {
            ushort rowBits = bitmap[row];
            for (int col = 0; col < 12; col++)
            {
                // The 12-pixel row sits in the low 12 bits of the ushort, with bit 11 as the
                // leftmost column, so the top four bits are unused. For example, 0x800 lights
                // column 0 and 0x001 lights column 11.
                if ((rowBits & (1 << (11 - col))) != 0)
                    SetPixel(bd, bmpW, bmpH, x + col, y + row, argb);
            }
        }
    }

    public static void DrawKr24x24(BitmapData bd, int bmpW, int bmpH, int x, int y, ushort code, int colorIdx)
    {
        // A code missing from the table draws nothing.
        int idx = FindKr24Index(code);
        if (idx < 0) return;
        var bitmap = Mina2FontData.Kr24x24[idx].Item2;
        Color c = GetColor(colorIdx);
        int argb = c.ToArgb();

        for (int row = 0; row < 24; row++)
        {
            uint rowBits = bitmap[row];
            for (int col = 0; col < 24; col++)
            {
                // The 24-pixel row occupies bits 23 down to 0 of a uint, with bit 23 as column 0.
                if ((rowBits & (1u << (23 - col))) != 0)
                    SetPixel(bd, bmpW, bmpH, x + col, y + row, argb);
            }
        }
    }

    public static void DrawAscii28x56(BitmapData bd, int bmpW, int bmpH, int x, int y, byte ch, int colorIdx)
    {
        // Accepts 32–127 and indexes from the space character.
        if (ch < 32 || ch > 127) return;
        var bitmap = Mina2FontData.Ascii28x56[ch - 32];
        Color c = GetColor(colorIdx);
        int argb = c.ToArgb();

        for (int row = 0; row < 56; row++)
        {
            uint rowBits = bitmap[row];
            for (int col = 0; col < 28; col++)
            {
                // The 28-pixel row occupies bits 27 down to 0, with bit 27 as the leftmost column.
                if ((rowBits & (1u << (27 - col))) != 0)
                    SetPixel(bd, bmpW, bmpH, x + col, y + row, argb);
            }
        }
    }

    public static void DrawKr56x56(BitmapData bd, int bmpW, int bmpH, int x, int y, ushort code, int colorIdx)
    {
        // A code missing from the table draws nothing.
        int idx = FindKr56Index(code);
        if (idx < 0) return;
        var bitmap = Mina2FontData.Kr56x56[idx].Item2;
        Color c = GetColor(colorIdx);
        int argb = c.ToArgb();

        for (int row = 0; row < 56; row++)
        {
            ulong rowBits = bitmap[row];
            for (int col = 0; col < 56; col++)
            {
                // A 64-bit mask is needed because shifts reach 55, beyond the width of a uint. Bit
                // 55 is the leftmost column.
                if ((rowBits & (1UL << (55 - col))) != 0)
                    SetPixel(bd, bmpW, bmpH, x + col, y + row, argb);
            }
        }
    }

    // ====================================================================
    // MINA1_16 — 16x16 ASCII (행당 ushort, MSB=맨 왼쪽)
    // ====================================================================
    public static void DrawMina1_16x16(BitmapData bd, int bmpW, int bmpH, int x, int y, byte ch, int colorIdx)
    {
        // Printable range 32–126, indexed from the space character.
        if (ch < 32 || ch > 126) return;
        ushort[] bitmap = Mina1FontData.Glyphs[ch - 32];
        if (bitmap == null) return; // 정의되지 않은 글리프는 그리지 않음
        Color c = GetColor(colorIdx);
        int argb = c.ToArgb();

        for (int row = 0; row < 16; row++)
        {
            ushort rowBits = bitmap[row];
            for (int col = 0; col < 16; col++)
            {
                if ((rowBits & (1 << (15 - col))) != 0)
                    SetPixel(bd, bmpW, bmpH, x + col, y + row, argb);
            }
        }
    }

    // ====================================================================
    // GB_1414M — 14x24 가변폭 ASCII (1bpp row-major 비트맵)
    // ====================================================================
    public static void DrawMina1_14x24(BitmapData bd, int bmpW, int bmpH, int x, int y, byte ch, int colorIdx)
    {
        // The range stops at 125, so '~' and 127 are never drawn in this font.
        if (ch < 32 || ch > 125) return;
        // Each character's entry gives its start offset into the shared Bitmaps byte array, its
        // own width and height, and drawing offsets. Glyphs therefore vary in size.
        var (bitmapStart, width, height, widthBytes, offsetX, offsetY) = Mina1_14x24FontData.Glyphs[ch - 32];
        if (width == 0 || height == 0) return;
        Color c = GetColor(colorIdx);
        int argb = c.ToArgb();
        var bitmaps = Mina1_14x24FontData.Bitmaps;

        int drawX = x + offsetX;
        // The 24 moves the origin from the top of the cell to 24 rows below y, and offsetY is
        // applied from there. For example, y = 0 with offsetY = -17 puts the first glyph row at 7.
        int drawY = y + offsetY + 24;

        int bytePos = bitmapStart;
        // Bits are packed continuously across rows with no per-row padding. A new byte is fetched
        // every eighth pixel counted over the whole glyph, so a 5x3 glyph uses 15 bits spread over
        // two bytes.
        int bitCounter = 0;
        byte curByte = 0;
        for (int row = 0; row < height; row++)
        {
            for (int col = 0; col < width; col++)
            {
                if ((bitCounter++ & 7) == 0)
                    curByte = bitmaps[bytePos++];
                if ((curByte & 0x80) != 0)
                    SetPixel(bd, bmpW, bmpH, drawX + col, drawY + row, argb);
                // Shifting left moves the next pixel's bit into 0x80, where the test above reads
                // it.
                curByte <<= 1;
            }
        }
    }

    // ====================================================================
    // MINA1_32 — 32x32 ASCII (행당 uint, MSB=맨 왼쪽)
    // ====================================================================
    public static void DrawMina1_32x32(BitmapData bd, int bmpW, int bmpH, int x, int y, byte ch, int colorIdx)
    {
        if (ch < 32 || ch > 126) return;
        uint[] bitmap = Mina1_32FontData.Glyphs[ch - 32];
        // A null table entry means the glyph has no bitmap, so nothing is drawn.
        if (bitmap == null) return;
        Color c = GetColor(colorIdx);
        int argb = c.ToArgb();

        for (int row = 0; row < 32; row++)
        {
            uint rowBits = bitmap[row];
            for (int col = 0; col < 32; col++)
            {
                if ((rowBits & (1u << (31 - col))) != 0)
                    SetPixel(bd, bmpW, bmpH, x + col, y + row, argb);
            }
        }
    }

    // --- Adafruit GLCD 5x7 폰트 ---
    // 열 단위 바이트, LSB bit0=row0=상단
    public static void DrawAdafruit5x7(BitmapData bd, int bmpW, int bmpH, int x, int y, byte ch, int colorIdx)
    {
        Color c = GetColor(colorIdx);
        int argb = c.ToArgb();

        // Each character occupies five consecutive column bytes. Every byte value 0–255 is
        // accepted, so reads reach index 255 * 5 + 4 = 1279.
        int baseIdx = ch * 5;
        for (int col = 0; col < 5; col++)
        {
            byte colByte = AdafruitGlcdFontData.Font5x7[baseIdx + col];
            // Each column byte holds eight rows with bit 0 at the top, so a glyph covers up to 5x8
            // pixels.
            for (int row = 0; row < 8; row++)
            {
                if ((colByte & (1 << row)) != 0)
                    SetPixel(bd, bmpW, bmpH, x + col, y + row, argb);
            }
        }
    }

    // --- 공통 유틸 ---
    static unsafe void SetPixel(BitmapData bd, int w, int h, int x, int y, int argb)
    {
        // Casting to uint turns negative coordinates into huge values, so one comparison rejects
        // both sides: x = -1 becomes 4294967295, which is at least w. Clip is tested only when
        // set, and Rectangle.Contains excludes the right and bottom edges.
        if ((uint)x >= (uint)w || (uint)y >= (uint)h || Clip is { } clip && !clip.Contains(x, y)) return;
        // Stride is the byte length of a row, and the row is reinterpreted as ints. Indexing
        // row[x] is therefore only correct when the locked format uses four bytes per pixel.
        int* row = (int*)((byte*)bd.Scan0 + y * bd.Stride);
        row[x] = argb;
    }

    // --- FND 글리프 렌더링 ---
    // 베이스라인 y = topY + font.YAdvance, 글리프 오프셋은 베이스라인 기준.
    public static void DrawFndChar(BitmapData bd, int bmpW, int bmpH, int topX, int topY, char ch, int colorIdx, GfxFontInfo font)
    {
        // The char is offset by the font's first code. Characters below First give a negative
        // index, and those past the last glyph exceed the array; both are rejected on the next
        // line.
        int idx = ch - font.First;
        if (idx < 0 || idx >= font.Glyphs.Length) return;

        var g = font.Glyphs[idx];
        // Zero-size glyphs, such as a space, have no bitmap bits and are skipped.
        if (g.Width == 0 || g.Height == 0) return;

        Color c = GetColor(colorIdx);
        int argb = c.ToArgb();

        // Glyph offsets are measured from a baseline YAdvance rows below topY. A negative YOffset
        // therefore draws above the baseline.
        int baseline = topY + font.YAdvance;
        int bmpPos = g.BitmapOffset;

        // The bitmap is one continuous MSB-first bit stream of width times height bits. For pixel
        // i, the byte is i / 8, the bit mask is 0x80 >> (i % 8), the column is i % Width and the
        // row is i / Width. With Width 5, i = 7 reads mask 0x01 of the first byte and lands at
        // column 2, row 1.
        int total = g.Width * g.Height;
        for (int i = 0; i < total; i++)
        {
            byte rowByte = font.Bitmap[bmpPos + (i / 8)];
            bool bit = (rowByte & (0x80 >> (i % 8))) != 0;
            if (!bit) continue;
            int px = i % g.Width;
            int py = i / g.Width;
            SetPixel(bd, bmpW, bmpH, topX + g.XOffset + px, baseline + g.YOffset + py, argb);
        }
    }
}
