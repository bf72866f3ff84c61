/*
 * Replaces slash-prefixed time tokens in a string with fields of a supplied DateTime. Contains is
 * a quick ordinal check for token prefixes only, so a true result does not mean Expand will change
 * anything. ExpandPacket keeps a #{…}# wrapper intact and rewrites only its body. Expand makes a
 * single left-to-right pass, replacing a token only when the character after it passes IsDelim.
 */
using System;
using System.Text;

namespace GD500Simulator;

/// <summary>응답 문자열·패킷 안의 슬래시 시간 자리표시자 치환.</summary>
internal static class TimePlaceholders
{
    public static bool Contains(string? s)
    {
        if (string.IsNullOrEmpty(s))
        {
            return false;
        }

        const StringComparison ord = StringComparison.Ordinal;
        return s.IndexOf("/TY", ord) >= 0 || s.IndexOf("/TM", ord) >= 0
            || s.IndexOf("/TD", ord) >= 0 || s.IndexOf("/Td", ord) >= 0
            || s.IndexOf("/Th", ord) >= 0 || s.IndexOf("/Tm", ord) >= 0
            || s.IndexOf("/Ts", ord) >= 0 || s.IndexOf("/I0", ord) >= 0;
    }

    /// <summary><c>#{</c>…<c>}#</c> 패킷이면 안쪽만, 아니면 전체를 치환</summary>
    public static string ExpandPacket(string? singlePacket, DateTime now)
    {
        if (string.IsNullOrEmpty(singlePacket))
        {
            return singlePacket ?? "";
        }

        // Takes the body with Substring(2, Length - 4), so "#{}#" gives an empty body and the
        // result is "#{}#" again.
        if (singlePacket.Length >= 4 &&
            singlePacket.StartsWith("#{", StringComparison.Ordinal) &&
            singlePacket.EndsWith("}#", StringComparison.Ordinal))
        {
            string inner = singlePacket.Substring(2, singlePacket.Length - 4);
            return "#{" + Expand(inner, now) + "}#";
        }

        return Expand(singlePacket, now);
    }

    static readonly string[] Weekday = { "일", "월", "화", "수", "목", "금", "토" };

    public static string Expand(string? msg, DateTime now)
    {
        if (string.IsNullOrEmpty(msg))
        {
            return msg ?? "";
        }

        // Two-digit year, e.g. 2024 gives "24", while /I01 uses the four-digit form.
        string y2 = (now.Year % 100).ToString("D2");
        string y4 = now.Year.ToString("D4");
        string m2 = now.Month.ToString("D2");
        string d2 = now.Day.ToString("D2");
        string h24 = now.Hour.ToString("D2");
        // Converts to 12-hour time: hour 0 becomes 12 with AM, hour 12 stays 12 with PM, and hour
        // 13 becomes "01".
        int h12i = now.Hour % 12;
        if (h12i == 0)
        {
            h12i = 12;
        }

        string h12 = h12i.ToString("D2");
        string mi = now.Minute.ToString("D2");
        string s = now.Second.ToString("D2");
        string ap = now.Hour < 12 ? "AM" : "PM";
        // DayOfWeek counts from Sunday as 0, which matches the order of the Weekday table.
        string wk = Weekday[(int)now.DayOfWeek];

        var sb = new StringBuilder(msg.Length + 16);
        int i = 0, n = msg.Length;
        while (i < n)
        {
            char c = msg[i];
            // '\0' marks positions past the end, and IsDelim accepts it, so a token at the very
            // end of the string still matches.
            char n1 = i + 1 < n ? msg[i + 1] : '\0';
            if (c == '/' && n1 == 'T')
            {
                char t = i + 2 < n ? msg[i + 2] : '\0';
                char after = i + 3 < n ? msg[i + 3] : '\0';
                // For example, "/TM-" becomes the month followed by "-", while "/TMx" is copied
                // unchanged.
                if ((t == 'Y' || t == 'M' || t == 'D' || t == 'd' || t == 'h' || t == 'm' || t == 's') && IsDelim(after))
                {
                    sb.Append(t switch
                    {
                        'Y' => y2,
                        'M' => m2,
                        'D' => d2,
                        'd' => wk,
                        'h' => h24,
                        'm' => mi,
                        _ => s
                    });
                    i += 3;
                    continue;
                }
            }

            if (c == '/' && n1 == 'I')
            {
                // "/I01" ~ "/I08" (뒤에 구분자 필요)
                char fmt0 = i + 2 < n ? msg[i + 2] : '\0';
                char fmt = i + 3 < n ? msg[i + 3] : '\0';
                // For example, "/I05 " becomes "AM" or "PM", while "/I09" falls through and is
                // copied as-is.
                char after = i + 4 < n ? msg[i + 4] : '\0';
                if (fmt0 == '0' && fmt >= '1' && fmt <= '8' && IsDelim(after))
                {
                    sb.Append(fmt switch
                    {
                        '1' => y4,
                        '2' => m2,
                        '3' => d2,
                        '4' => wk,
                        '5' => ap,
                        '6' => h12,
                        '7' => mi,
                        _ => s
                    });
                    i += 4;
                    continue;
                }
            }

            sb.Append(c);
            i++;
        }

        return sb.ToString();
    }

    /// <summary>
    /// '\0' stands for the end of the string.
    /// </summary>
    static bool IsDelim(char c) => c is '\0' or '/' or ' ' or '-' or ',' or ':';
}
