/*
 * Holds one process-wide UI language, Korean by default, and a static table that maps each string
 * key to a Korean and an English text. Translate looks a key up and returns the half that matches
 * Current. A key with no entry comes back unchanged. SetLanguage changes Current and then raises
 * LanguageChanged so that subscribers learn that text fetched earlier is stale. Item pairs a fixed
 * value with a table key, so its ToString text follows the current language while its value does
 * not change. All of this state is static and shared by every caller in the process.
 */
using System.Collections.Generic;

namespace GD500Simulator
{
    /// <summary>한국어/영어 UI 문자열 테이블.</summary>
    public static class Localizer
    {
        /// <summary>
        /// Starts as Lang.KR, and only SetLanguage can assign it because the setter is private.
        /// Translate reads it on every call, so a string fetched earlier keeps its old language
        /// until it is fetched again. Translate treats any value other than Lang.KR as English.
        /// </summary>
        public static Lang Current { get; private set; } = Lang.KR;

        /// <summary>언어가 바뀌었음을 알리는 이벤트.</summary>
        public static event System.Action? LanguageChanged;

        /// <summary>
        /// Switches the shared language for every caller at once. It leaves refreshing text already
        /// on screen to whatever handles LanguageChanged.
        /// </summary>
        public static void SetLanguage(Lang lang)
        {
            // The early return means the event fires only on a real change. For example,
            // SetLanguage(Lang.KR) at startup does nothing, because Current already starts as
            // Lang.KR.
            if (Current == lang) return;
            // Current is assigned before the event is raised, so a handler that calls Translate
            // already gets the new language's text.
            Current = lang;
            // With no subscribers, the null-conditional call does nothing. Handlers run
            // synchronously on the caller's thread, in subscription order. If a handler throws,
            // the exception leaves SetLanguage with Current already changed, and later handlers do
            // not run.
            LanguageChanged?.Invoke();
        }

        /// <summary>현재 언어의 문자열. 등록되지 않은 키는 키 그대로 반환.</summary>
        public static string Translate(string key)
        {
            // The lookup uses the dictionary's default string comparison, which is exact and
            // case-sensitive. For example, Translate("ok") gives "확인" under Lang.KR and "OK"
            // otherwise, while "OK" finds no entry. A null key makes TryGetValue throw
            // ArgumentNullException instead of reaching the fallback.
            if (_table.TryGetValue(key, out var v))
                return Current == Lang.KR ? v.Kr : v.En;
            // The fallback returns the key itself, so a missing entry shows up as raw key text
            // such as "btn.unknown" rather than an exception or an empty string. The returned text
            // is never formatted, even when it contains placeholders.
            return key;
        }

        /// <summary>값과 표시용 문자열 키를 함께 갖는 항목.</summary>
        public sealed class Item
        {
            /// <summary>
            /// Holds the table key, not the display text. Keeping the key lets ToString resolve the
            /// text at the moment it is asked for, in whatever language is current then.
            /// </summary>
            private readonly string _key;
            /// <summary>
            /// This value does not depend on the language. For example, an Item built as new
            /// Item("X", "color.red") keeps Value "X", while its ToString text switches between "1
            /// - 빨강" and "1 - Red".
            /// </summary>
            public string Value { get; }
            /// <summary>
            /// The value comes first and the key second, so swapping them gives an Item whose text
            /// is the raw value string. Neither argument is checked. A key missing from the table
            /// makes ToString return that key, and a null key makes ToString throw through
            /// Translate.
            /// </summary>
            public Item(string value, string key) { Value = value; _key = key; }
            /// <summary>
            /// Each call goes back through Translate and nothing is cached, so after SetLanguage
            /// the same Item object yields the other language's text the next time its ToString is
            /// called.
            /// </summary>
            public override string ToString() => Localizer.Translate(_key);
        }

        /// <summary>
        /// Each key maps to a (Kr, En) tuple, and Translate chooses one half of it. The collection
        /// initializer uses indexer assignment, so a repeated key would silently replace the
        /// earlier entry instead of throwing, and the last one written wins. No shown code changes
        /// the dictionary after it is initialized. Many entries, mostly those whose keys end in
        /// "Fmt" but also ones such as "preview.bgAnim" and "preview.cbRangeErr", hold
        /// composite-format placeholders like {0}. Callers must fill these themselves, and both
        /// language versions use the same placeholder numbers. For example,
        /// "preview.renderDoneMultiFmt" expects three arguments in this order: packet count, width
        /// and height.
        /// </summary>
        private static readonly Dictionary<string, (string Kr, string En)> _table = new()
        {
            // ── 공통 ──
            ["close"]   = ("닫기", "Close"),
            ["apply"]   = ("적용", "Apply"),
            ["cancel"]  = ("취소", "Cancel"),
            ["ok"]      = ("확인", "OK"),
            ["error"]   = ("오류", "Error"),
            ["warning"] = ("알림", "Notice"),
            ["save"]    = ("저장", "Save"),
            ["open"]    = ("열기", "Open"),

            // 상단 바
            ["title.app"]   = ("GD500 Protocol Simulator", "GD500 Protocol Simulator"),
            ["topbar.guide"]= ("사용가이드", "User Guide"),

            // ── 메인 폼 ──
            ["btn.send"]          = ("전송", "Send"),
            ["lbl.commLog"]       = ("통신 로그", "Communication Log"),
            ["btn.resetPackets"]  = ("패킷 초기화", "Reset Packets"),
            ["btn.clearLog"]      = ("로그 삭제", "Clear Log"),
            ["btn.preview"]       = ("미리보기 >", "Preview >"),
            ["btn.commSetting"]   = ("통신 설정>", "Comm Settings>"),
            ["btn.screenSetting"] = ("화면 설정>", "Screen Settings>"),
            ["btn.clearScreen"]   = ("화면 지우기", "Clear Screen"),
            ["btn.powerOn"]       = ("화면 켜기", "Power On"),
            ["btn.colorFill"]     = ("색상 채우기", "Color Fill"),
            ["btn.ctrlReset"]     = ("컨트롤러 리셋", "Controller Reset"),
            ["btn.brightness"]    = ("밝기 설정", "Brightness"),
            ["btn.background"]    = ("배경 호출", "Load Background"),
            ["btn.bgUpload"]      = ("배경 이미지 업로드 >", "Upload BG Image >"),
            ["btn.advanced"]      = ("고급 기능 >", "Advanced >"),

            ["err.linkOpen"]     = ("링크를 열 수 없습니다.", "Cannot open link."),
            ["err.exeNotFound"]  = ("실행 파일을 찾을 수 없습니다.", "Executable not found."),
            ["err.cannotRun"]    = ("프로그램을 실행할 수 없습니다.", "Cannot launch program."),

            // ── 로그(주석) 메시지 ──
            ["log.startHint"]    = ("GD500 Protocol Simulator 시작. 통신 설정에서 연결하세요.", "GD500 Protocol Simulator started. Connect via Comm Settings."),
            ["log.notConnected"] = ("연결되지 않은 상태입니다. 통신 설정에서 연결하세요.", "Not connected. Please connect via Comm Settings."),
            ["log.notConnectedShort"] = ("연결되지 않은 상태입니다.", "Not connected."),

            // ── 색상 드롭다운 항목 (0~7) ──
            ["color.black"]   = ("0 - 검정", "0 - Black"),
            ["color.red"]     = ("1 - 빨강", "1 - Red"),
            ["color.green"]   = ("2 - 초록", "2 - Green"),
            ["color.yellow"]  = ("3 - 노랑", "3 - Yellow"),
            ["color.blue"]    = ("4 - 파랑", "4 - Blue"),
            ["color.pink"]    = ("5 - 분홍", "5 - Pink"),
            ["color.cyan"]    = ("6 - 하늘색", "6 - Cyan"),
            ["color.white"]   = ("7 - 흰색", "7 - White"),

            // ── 배경 슬롯 드롭다운 항목 ──
            ["bg.none"]    = ("표시안함", "None"),
            ["bg.n1"]      = ("1번", "#1"),
            ["bg.n2"]      = ("2번", "#2"),
            ["bg.n3"]      = ("3번", "#3"),
            ["bg.n4"]      = ("4번", "#4"),
            ["bg.n5"]      = ("5번", "#5"),
            ["bg.n6"]      = ("6번", "#6"),
            ["bg.n7"]      = ("7번", "#7"),
            ["bg.n8"]      = ("8번", "#8"),
            ["bg.n9"]      = ("9번", "#9"),
            ["bg.clearMem"]= ("배경메모리초기화", "Clear BG Memory"),

            // ── 통신 설정 다이얼로그 ──
            ["comm.title"]      = ("통신 설정", "Communication Settings"),
            ["comm.serial"]     = ("시리얼 통신", "Serial"),
            ["comm.tcpClient"]  = ("TCP Client  (PC → GD500 서버)", "TCP Client  (PC → GD500 Server)"),
            ["comm.tcpServer"]  = ("TCP Server  (PC 서버 ← GD500 접속)", "TCP Server  (PC Server ← GD500)"),
            ["comm.comPort"]    = ("COM 포트:", "COM Port:"),
            ["comm.baud"]       = ("Baudrate:", "Baudrate:"),
            ["comm.openPort"]   = ("포트 열기", "Open Port"),
            ["comm.closePort"]  = ("포트 닫기", "Close Port"),
            ["comm.serverIp"]   = ("서버 IP:", "Server IP:"),
            ["comm.port"]       = ("Port:", "Port:"),
            ["comm.connect"]    = ("연결", "Connect"),
            ["comm.disconnect"] = ("해제", "Disconnect"),
            ["comm.pcIp"]       = ("PC IP:", "PC IP:"),
            ["comm.serverStart"]= ("서버 시작", "Start Server"),
            ["comm.serverStop"] = ("서버 중지", "Stop Server"),
            ["comm.test"]       = ("통신 테스트", "Test"),
            ["comm.netTool"]    = ("NET 설정 툴>", "NET Config Tool>"),
            ["comm.netToolMissing"] = ("GD500_NetTool\\GD500_NetTool.exe 파일을 찾을 수 없습니다.",
                                       "GD500_NetTool\\GD500_NetTool.exe not found."),
            ["comm.launchError"]    = ("실행 오류", "Launch Error"),

            // ── 화면 설정 다이얼로그 ──
            ["screen.title"]        = ("화면 설정", "Screen Settings"),
            ["screen.singlePanel"]  = ("단일 패널 픽셀수", "Single Panel Pixels"),
            ["screen.arrayPanel"]   = ("화면 패널 배열", "Panel Array"),
            ["screen.horiz"]        = ("가로:", "Width:"),
            ["screen.vert"]         = ("세로:", "Height:"),
            ["screen.pixelUnit"]    = ("픽셀", "px"),
            ["screen.countUnit"]    = ("개", "pcs"),
            ["screen.connector"]    = ("사용 커넥터:", "Connectors:"),
            ["screen.board"]        = ("사용 보드:", "Boards:"),
            ["screen.color"]        = ("색상:", "Color:"),
            ["screen.scan"]         = ("스캔:", "Scan:"),
            ["screen.notConnPreview"]= ("[INFO] 미연결 상태 — 미리보기만 표시합니다.", "[INFO] Not connected — preview only."),

            // 커넥터/보드 항목
            ["conn.1default"]   = ("1개(기본)", "1 (default)"),
            ["conn.2"]          = ("2개", "2"),
            ["board.1default"]  = ("1개(기본)", "1 (default)"),
            ["board.2stacked"]  = ("2개(상하)", "2 (stacked)"),

            // ── 고급 기능 다이얼로그 ──
            ["adv.title"]       = ("고급 기능", "Advanced"),
            ["adv.readTime"]    = ("시간 읽기", "Read Time"),
            ["adv.syncTime"]    = ("시간 동기화", "Sync Time"),
            ["adv.relay"]       = ("릴레이 제어", "Relay Control"),
            ["adv.relay1"]      = ("릴레이1:", "Relay 1:"),
            ["adv.relay2"]      = ("릴레이2:", "Relay 2:"),
            ["adv.factory"]     = ("공장 초기화", "Factory Reset"),
            ["adv.firmware"]    = ("펌웨어 업그레이드 >", "Firmware Upgrade >"),
            ["adv.baudCfg"]     = ("통신속도설정", "Baudrate Config"),
            ["adv.portLabel"]   = ("포트", "Port"),
            ["adv.speedLabel"]  = ("속도", "Speed"),
            ["adv.fileMissing"] = ("파일을 찾을 수 없습니다.", "File not found."),
            ["adv.cannotOpenFile"] = ("파일을 열 수 없습니다.", "Cannot open file."),

            // 릴레이 항목
            ["relay.off"]   = ("OFF", "OFF"),
            ["relay.on"]    = ("ON", "ON"),
            ["relay.0.5s"]  = ("0.5초", "0.5 s"),
            ["relay.1s"]    = ("1초", "1 s"),
            ["relay.2s"]    = ("2초", "2 s"),
            ["relay.3s"]    = ("3초", "3 s"),
            ["relay.6s"]    = ("6초", "6 s"),
            ["relay.10s"]   = ("10초", "10 s"),
            ["relay.20s"]   = ("20초", "20 s"),
            ["relay.50s"]   = ("50초", "50 s"),
            ["relay.99.8s"] = ("99.8초", "99.8 s"),

            // ── 미리보기(PreviewForm) ──
            ["preview.titleFmt"]      = ("미리보기  ─  {0} × {1} px", "Preview  ─  {0} × {1} px"),
            ["preview.text"]          = ("텍스트", "Text"),
            ["preview.fontFamily"]    = ("굴림체", "Gulim"),
            ["preview.zoomLabel"]     = ("화면크기:", "Zoom:"),
            ["preview.zoom0.5"]       = ("0.5배", "0.5×"),
            ["preview.zoom1"]         = ("1배(기본)", "1× (default)"),
            ["preview.zoom2"]         = ("2배", "2×"),
            ["preview.zoom4"]         = ("4배", "4×"),
            ["preview.clearScreen"]   = ("화면 비우기", "Clear Screen"),
            ["preview.insertText"]    = ("텍스트 삽입", "Insert Text"),
            ["preview.pixelDraw"]     = ("픽셀 그리기", "Pixel Draw"),
            ["preview.font"]          = ("폰트...", "Font..."),
            ["preview.alignL"]        = ("좌", "L"),
            ["preview.alignC"]        = ("중", "C"),
            ["preview.alignR"]        = ("우", "R"),
            ["preview.delete"]        = ("삭제", "Delete"),
            ["preview.editorOpen"]    = ("편집창 열기", "Open Editor"),
            ["preview.editorClose"]   = ("편집창 닫기", "Close Editor"),
            ["preview.hint"]          = ("[미리보기] 버튼을 눌러 렌더링하세요", "[Preview] Press a Send button to render"),
            ["preview.scrollFmt"]     = ("스크롤 중... (속도:{0}, 정지:{1})", "Scrolling... (speed:{0}, hold:{1})"),
            ["preview.blinkFmt"]      = ("깜빡임 중... (속도:{0})", "Blinking... (speed:{0})"),
            ["preview.clearDone"]     = ("캔버스 초기화 완료", "Canvas cleared"),
            ["preview.bgFileMissing"] = ("[배경] 파일 없음: {0}", "[BG] File missing: {0}"),
            ["preview.bgLoaded"]      = ("[배경] {0} 로드 완료", "[BG] {0} loaded"),
            ["preview.bgLoadFail"]    = ("[배경] 로드 실패: {0}", "[BG] Load failed: {0}"),
            ["preview.bgAnim"]        = ("[배경] 애니메이션 슬롯 {0}~{1} @ {2}ms", "[BG] Animation slots {0}-{1} @ {2}ms"),
            ["preview.cbArgErr"]      = ("[배경] CB(...) 인수 오류: {0}", "[BG] CB(...) argument error: {0}"),
            ["preview.cbRangeErr"]    = ("[배경] CB({0},{1},{2}) 범위 오류 — 무시", "[BG] CB({0},{1},{2}) out of range — ignored"),
            ["preview.cbSlotMissing"] = ("[배경] 슬롯 {0} 파일 없음 — CB({1},{2},{3}) 무시", "[BG] Slot {0} missing — CB({1},{2},{3}) ignored"),
            ["preview.renderDoneSingleFmt"] = ("렌더 완료  ({0}×{1} px)", "Render complete  ({0}×{1} px)"),
            ["preview.renderDoneMultiFmt"]  = ("렌더 완료  ({0}개 패킷, {1}×{2} px)", "Render complete  ({0} packets, {1}×{2} px)"),
            ["preview.timeTick"]      = ("시간 표시 중... (매초 갱신)", "Time display... (updating every second)"),
            ["preview.errorFmt"]      = ("오류: {0}", "Error: {0}"),
            ["preview.pixelModeFmt"]  = ("픽셀 편집 모드 (색상: {0}) — Ctrl+Z 취소 / Ctrl+Y 재실행 / Shift+드래그 직선 / 우클릭 검정", "Pixel Edit Mode (color: {0}) — Ctrl+Z undo / Ctrl+Y redo / Shift+drag line / Right-click black"),
            ["preview.pixelModeOff"]  = ("픽셀 편집 종료", "Pixel edit ended"),
            ["preview.cname.black"]   = ("검정", "Black"),
            ["preview.cname.red"]     = ("빨강", "Red"),
            ["preview.cname.green"]   = ("녹색", "Green"),
            ["preview.cname.blue"]    = ("파랑", "Blue"),
            ["preview.cname.yellow"]  = ("노랑", "Yellow"),
            ["preview.cname.magenta"] = ("자홍", "Magenta"),
            ["preview.cname.cyan"]    = ("청록", "Cyan"),
            ["preview.cname.white"]   = ("흰색", "White"),
            ["preview.overlayMaxFmt"] = ("[텍스트] 최대 {0}개까지 추가 가능", "[Text] Up to {0} overlays allowed"),
            ["preview.overlayAddedFmt"]= ("[텍스트] {0}/{1} 추가됨", "[Text] {0}/{1} added"),
            ["preview.bmpFilter"]     = ("BMP 파일 (*.bmp)|*.bmp", "BMP Files (*.bmp)|*.bmp"),
            ["preview.saveDoneFmt"]   = ("[저장] {0} 저장 완료", "[Save] {0} saved"),
            ["preview.saveFailFmt"]   = ("[저장] 실패: {0}", "[Save] Failed: {0}"),
            ["preview.openMissingFmt"]= ("[열기] 파일 없음: {0}", "[Open] File missing: {0}"),
            ["preview.openLoadedFmt"] = ("[열기] {0} 로드 완료", "[Open] {0} loaded"),
            ["preview.openFailFmt"]   = ("[열기] 로드 실패: {0}", "[Open] Load failed: {0}"),

            // 요일
            ["day.sun"] = ("일", "Sun"),
            ["day.mon"] = ("월", "Mon"),
            ["day.tue"] = ("화", "Tue"),
            ["day.wed"] = ("수", "Wed"),
            ["day.thu"] = ("목", "Thu"),
            ["day.fri"] = ("금", "Fri"),
            ["day.sat"] = ("토", "Sat"),

            // ── 자동 재연결 ──
            ["conn.reconnDetect"] = ("[재연결] 통신 오류 감지 — 자동 재연결 시도...", "[Reconnect] Comm error detected — attempting auto-reconnect..."),
            ["conn.reconnFail"]   = ("[재연결] 실패 — 통신 설정에서 수동 재연결 필요", "[Reconnect] Failed — reconnect manually via Comm Settings"),
            ["conn.reconnDone"]   = ("[재연결] 완료", "[Reconnect] Done"),
            ["conn.reconnResendFail"] = ("[재연결] 재송신 실패", "[Reconnect] Resend failed"),
        };
    }
}
