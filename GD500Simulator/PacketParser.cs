using System.Text.RegularExpressions;

namespace GD500Simulator;

internal class RectCmd { public int X, Y, W, H, ColorIdx; }
internal class FillRectCmd { public int X, Y, W, H, ColorIdx; public bool Dither; }
internal class HLineCmd { public int X, Y, Width, ColorIdx; }
internal class VLineCmd { public int X, Y, Length, ColorIdx; }
internal class CircleCmd { public int X, Y, Radius, ColorIdx; public bool Filled; }

/// <summary>
/// 표시 패킷 해석기. 문법 (README 참고): #{토큰 토큰 ... :메시지}#
///   CF&lt;n&gt;                  화면 전체를 색 n으로 채움 (단독)
///   S&lt;n&gt;(x0,y0,x1,y1)      섹션 n과 영역 (끝 좌표 0 = 화면 끝)
///   F&lt;1~14&gt; 글꼴 크기, C&lt;c&gt; 글자색, H/V&lt;0~2&gt; 가로/세로 정렬, J1 양쪽 맞춤,
///   M&lt;0~2&gt; 표시 방식(1 스크롤, 2 깜빡임), X&lt;n&gt; 스크롤 속도, Y&lt;n&gt; 정지 시간, B&lt;n&gt; 깜빡임 속도, N&lt;n&gt; 줄 번호
///   RECT(x,y,w,h,c) FILL(x,y,w,h,c) DITHER(x,y,w,h,c) HLINE(x,y,w,c) VLINE(x,y,len,c) CIRCLE(x,y,r,c) DISC(x,y,r,c)
///   :뒤는 메시지 그대로 (/C 색, /F 글꼴, 시간 자리표시자 포함)
/// </summary>
internal static class PacketParser
{
    private static readonly Regex Token = new(@"^([A-Z]+)(-?\d+)?(?:\(([-\d,]*)\))?$");

    /// <summary>표시할 것이 없는 패킷(제어 명령, 잘못된 형식)은 null.</summary>
    public static TextDisplayCommand? Parse(string packet)
    {
        packet = packet.Trim();
        if (!packet.StartsWith("#{") || !packet.EndsWith("}#") || packet.Length < 4) return null;
        string body = packet.Substring(2, packet.Length - 4);

        var fill = Regex.Match(body, @"^CF(\d+)$");
        if (fill.Success) return new TextDisplayCommand { FillColorIndex = int.Parse(fill.Groups[1].Value), Section = -1 };

        int colon = body.IndexOf(':');
        string head = colon >= 0 ? body.Substring(0, colon) : body;
        var cmd = new TextDisplayCommand { Section = -1, Message = colon >= 0 ? body.Substring(colon + 1) : "" };
        bool shows = colon >= 0;

        foreach (string t in head.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var m = Token.Match(t);
            if (!m.Success) return null;
            string name = m.Groups[1].Value;
            int n = m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : 0;
            int[] a = m.Groups[3].Success
                ? m.Groups[3].Value.Split(',').Select(s => int.TryParse(s, out int v) ? v : 0).ToArray()
                : Array.Empty<int>();
            int A(int i) => i < a.Length ? a[i] : 0;
            switch (name)
            {
                case "S": cmd.Section = n; cmd.StartX = A(0); cmd.StartY = A(1); cmd.EndX = A(2); cmd.EndY = A(3); break;
                case "F": cmd.FontSize = n; break;
                case "H": cmd.AlignH = n; break;
                case "V": cmd.AlignV = n; break;
                case "J": cmd.AlignJustify = n; break;
                case "M": cmd.ScrollMode = n; break;
                case "X": cmd.ScrollSpeedX = n; break;
                case "Y": cmd.HoldTimeY = n; break;
                case "B": cmd.BlinkSpeed = n; break;
                case "N": cmd.LineNum = n; break;
                case "RECT": cmd.Rectangles.Add(new RectCmd { X = A(0), Y = A(1), W = A(2), H = A(3), ColorIdx = A(4) }); break;
                case "FILL":
                case "DITHER": cmd.FillRects.Add(new FillRectCmd { X = A(0), Y = A(1), W = A(2), H = A(3), ColorIdx = A(4), Dither = name == "DITHER" }); break;
                case "HLINE": cmd.HLines.Add(new HLineCmd { X = A(0), Y = A(1), Width = A(2), ColorIdx = A(3) }); break;
                case "VLINE": cmd.VLines.Add(new VLineCmd { X = A(0), Y = A(1), Length = A(2), ColorIdx = A(3) }); break;
                case "CIRCLE":
                case "DISC": cmd.Circles.Add(new CircleCmd { X = A(0), Y = A(1), Radius = A(2), ColorIdx = A(3), Filled = name == "DISC" }); break;
                default:
                    // C 다음 글자는 숫자가 아닐 수 있음 (예: CA)
                    if (name.Length == 2 && name[0] == 'C' && ParseColorChar(name[1]) >= 0) { cmd.ColorIndex = ParseColorChar(name[1]); break; }
                    if (name == "C" && n >= 0 && n <= 9) { cmd.ColorIndex = n; break; }
                    return null;
            }
            shows |= a.Length > 0 || name == "S";
        }
        if (!shows) return null;
        // 메시지가 있으면 섹션이 없어도 0번 섹션(화면 전체)에 표시
        if (cmd.Section < 0 && colon >= 0) cmd.Section = 0;
        return cmd;
    }

    /// <summary>/C 코드의 색 글자: '0'~'9' → 0~9, 'A'~'Z' → 10~35 (Mina2FontRenderer.Colors), 그 외 -1.</summary>
    public static int ParseColorChar(char c)
    {
        if (c >= '0' && c <= '9') return c - '0';
        if (c >= 'A' && c <= 'Z') return 10 + (c - 'A');
        return -1;
    }
}
