using System;
using System.Collections.Generic;

namespace GD500Simulator;

/// <summary>
/// GD500 프로토콜 패킷 생성기
/// 포맷: #{명령어}# (ASCII, CRLF 없음)
/// </summary>
public static class PacketBuilder
{
    // --- 화면 지우기 ---
    public static string ClearScreen() => "#{CF0}#";

    // --- 전원 ON ---
    public static string PowerOn() => "#{P0}#";

    // --- 배경 채우기 (단색) ---
    public static string ColorFill(int colorIndex) => $"#{{CF{colorIndex}}}#";

    // --- 리셋 ---
    public static string Reset() => "#{CR}#";

    // --- 밝기 설정 (%) ---
    public static string SetBrightness(int value)
    {
        // Out-of-range values are clamped: 150 sends 100, -5 sends 0.
        int clamped = Math.Max(0, Math.Min(100, value));
        // D3 always gives three digits, so 5 is sent as "005".
        return $"#{{Cb{clamped:D3}" + "}#";
    }

    // --- 시간 요청 ---
    public static string ReadTime() => "#{CTI}#";

    // --- RTC 시간 동기화 ---
    // 포맷: #{CTyymmddwhhmmss}# (yy=연도 끝 두 자리, w=요일 0(일)~6(토), 로컬 시간 기준)
    public static string SyncTime()
    {
        // The time is read once, so every field comes from the same instant. DayOfWeek counts
        // Sunday as 0, matching w.
        DateTime now = DateTime.Now;
        int dow = (int)now.DayOfWeek;
        // The payload is 2+2+2+1+2+2+2 = 13 characters, which is the minimum TryParseTimeResponse
        // accepts.
        return $"#{{CT{now.Year % 100:D2}{now.Month:D2}{now.Day:D2}{dow}{now.Hour:D2}{now.Minute:D2}{now.Second:D2}" + "}#";
    }

    // --- 릴레이 제어 ---
    // 포맷: #{CrXXXYYY}# (릴레이별 3자리 코드, 범위 밖 인덱스는 000)
    private static readonly string[] _relayCodes = { "000", "999", "005", "010", "020", "030", "060", "100", "200", "500", "998" };

    public static string RelayControl(int relay1Idx, int relay2Idx)
    {
        // Any index outside _relayCodes sends "000", the same as index 0, so the packet always
        // carries six digits.
        return "#{Cr" + RelayCode(relay1Idx) + RelayCode(relay2Idx) + "}#";
    }

    public static string RelayCode(int idx)
    {
        if (idx >= 0 && idx < _relayCodes.Length)
            return _relayCodes[idx];
        return "000";
    }

    // --- 포트별 통신 속도 ---
    public static string SetBaudRate(int port, string baud)
        => $"#{{Cs{port}_{baud}}}#";

    // --- 배경 설정 ---
    public static string Background(string val)
    {
        return "#{CB" + val + "}#";
    }

    // --- 버전 정보 확인 ---
    public static string CheckVersion() => "#{CV}#";

    // --- 공장 초기화 ---
    public static string FactoryReset() => "#{CI}#";

    // --- 화면 설정 전송 ---
    // singleW/singleH, totalW/totalH: 모듈 단위 크기 (16픽셀 배수로 변환)
    // colorMode: "12BPP(4096Color)" / "6BPP(64Color)" / "3BPP(8Color)"
    // scanPattern: 스캔 패턴 (예: "32(A)", "16(B)")
    // connectorMode: "2개"이면 _L2 필드 추가
    public static string BuildScreenConfig(int singleW, int singleH, int totalW, int totalH,
                                           string colorMode, string scanPattern,
                                           string connectorMode = "1개(기본)")
    {
        // Unknown patterns fall back to subtype 0 and scan code "16". "32(A)", "16(A)" and "8(A)"
        // share subtype 0 and differ only in scanCode.
        int scanSubType = scanPattern switch
        {
            "32(A)" or "16(A)" or "8(A)" => 0,
            "8(B)" => 1,
            "4(A)" => 2,
            "4(B)" => 3,
            "16(B)" => 4,
            "4(C)" => 5,
            _ => 0
        };

        string scanCode = scanPattern switch
        {
            "32(A)" => "32",
            "16(A)" or "16(B)" => "16",
            "8(A)" or "8(B)" => "08",
            "4(A)" or "4(B)" or "4(C)" => "04",
            _ => "16"
        };

        // Module counts become pixels: 4 modules give 64, sent as "064". D3 only sets a minimum
        // width, so 70 modules give "1120".
        int singlePixW = singleW * 16;
        int singlePixH = singleH * 16;
        int totalPixW = totalW * 16;
        int totalPixH = totalH * 16;

        // 색상 모드 매핑: M0=12bit, M1=3bit, M2=6bit
        string colorCode = colorMode switch
        {
            "12BPP(4096Color)" => "M0",
            "6BPP(64Color)" => "M2",
            "3BPP(8Color)" => "M1",
            _ => "M1"
        };

        // 연결 방식이 "2개"일 때만 _L2 필드를 붙이고, 그 외에는 생략
        string connectorSuffix = connectorMode == "2개" ? "_L2" : "";

        // Example: (4,2,8,2,"3BPP(8Color)","16(B)","2개") produces
        // "#{CS4_16_064x032_128x032_M1_L2}#".
        return $"#{{CS{scanSubType}_{scanCode}_{singlePixW:D3}x{singlePixH:D3}_{totalPixW:D3}x{totalPixH:D3}_{colorCode}{connectorSuffix}}}#";
    }

    /// <summary>#{CV_18.03.23:15:23}# 응답 → 버전 문자열 추출</summary>
    public static bool TryParseVersionResponse(string response, out string versionInfo)
    {
        // The out value is set before any early return. On a false result it is null or empty.
        versionInfo = null;
        if (string.IsNullOrEmpty(response)) return false;
        // Text before the marker is tolerated, and only the first "#{CV_" is used.
        int start = response.IndexOf("#{CV_");
        if (start < 0) return false;
        // Skip the five characters of "#{CV_".
        start += 5;
        int end = response.IndexOf("}#", start);
        if (end < 0) return false;
        versionInfo = response.Substring(start, end - start);
        // An empty version, as in "#{CV_}#", counts as failure.
        return !string.IsNullOrEmpty(versionInfo);
    }

    /// <summary>Online 응답 확인 — #{로 시작하거나 GD500 포함</summary>
    public static bool IsSuccessResponse(string response)
    {
        if (string.IsNullOrEmpty(response)) return false;
        // Leading whitespace is ignored before "#{". "GD500" may appear anywhere in the reply.
        return response.TrimStart().StartsWith("#{") || response.Contains("GD500");
    }

    /// <summary>#{CTyymmddwhhmmss}# 응답 파싱 → 표시용 시각 문자열 추출</summary>
    public static bool TryParseTimeResponse(string response, out string displayTime)
    {
        displayTime = null;
        if (string.IsNullOrEmpty(response)) return false;
        // This marker also matches an echoed "#{CTI}#". Its one-character payload is then rejected
        // by the length check.
        int start = response.IndexOf("#{CT");
        if (start < 0) return false;
        start += 4;
        int end = response.IndexOf("}#", start);
        if (end < 0) return false;
        string payload = response.Substring(start, end - start);
        // Characters after the first 13 are ignored.
        if (payload.Length < 13) return false;
        // int.Parse throws on non-digits, and the catch turns that into a false result.
        try
        {
            int yy = int.Parse(payload.Substring(0, 2));
            int mm = int.Parse(payload.Substring(2, 2));
            int dd = int.Parse(payload.Substring(4, 2));
            int dow = int.Parse(payload.Substring(6, 1));
            int hh = int.Parse(payload.Substring(7, 2));
            int mi = int.Parse(payload.Substring(9, 2));
            int ss = int.Parse(payload.Substring(11, 2));
            string[] dowKeys = { "day.sun", "day.mon", "day.tue", "day.wed", "day.thu", "day.fri", "day.sat" };
            // The day digit can be 0..9. Values 7..9 are shown as "?".
            string dowStr = (dow >= 0 && dow <= 6) ? Localizer.Translate(dowKeys[dow]) : "?";
            // The year is printed with two digits only, and the newline splits the date and time
            // into two lines.
            displayTime = $"{yy:D2}-{mm:D2}-{dd:D2} {dowStr}\n{hh:D2}:{mi:D2}:{ss:D2}";
            return true;
        }
        catch { return false; }
    }

}

// TextDisplayCommand 구조체
internal class TextDisplayCommand
{
    public int Section;
    public int StartX, EndX, StartY, EndY;
    public int ScrollMode, HoldTimeY;
    public int AlignH, AlignV, AlignJustify;
    /// <summary>
    /// 7 maps to white in Mina2FontRenderer.Colors.
    /// </summary>
    public int ColorIndex = 7;
    public int FontSize = 3;
    public string Message = "";
    public int ScrollSpeedX = 5;
    public int BlinkSpeed = 2;
    public int LineNum = -1;
    public int FillColorIndex = -1;
    public List<RectCmd> Rectangles = new();
    public List<FillRectCmd> FillRects = new();
    public List<HLineCmd> HLines = new();
    public List<VLineCmd> VLines = new();
    public List<CircleCmd> Circles = new();
}
