/*
 * Serves every piece of screen text from one table that has a column for each language, and
 * decides which column is live. The column index is cached in chosen. It is read lazily from the
 * Windows UI language, or set by Use, Choose and LoadPick, which also keep Picked in step with a
 * one-line file under the local application data folder. Each text property reads
 * Table[row][Current] on every access, so a language change shows up the next time a view reads
 * it. FontFor and LanguageFor give WPF a font fallback list and an XmlLanguage for the same code,
 * and Pick chooses a server's display name from a per-language dictionary.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;

namespace ValsaZo;

/// <summary>Screen language: Korean is the native version, English the translation.
/// The table lives in one place so every window reads the same words.</summary>
public static class L
{
    // Native first, then English, Simplified Chinese and Vietnamese.
    public static readonly string[] Codes = ["ko", "en", "zh", "vi"];
    /// <summary>
    /// Parallel to Codes: the name at index i belongs to the code at index i. NameOf depends on
    /// that pairing, so both arrays and every Table row must keep the same order and the same
    /// length.
    /// </summary>
    public static readonly string[] Names = ["한국어", "English", "简体中文", "Tiếng Việt"];

    /// <summary>
    /// Resolves to ValsaZo\language.txt under the user's local application data folder. LoadPick
    /// reads it, and Choose writes or deletes it. The setter is internal, so other code in the
    /// assembly can point both methods at another file.
    /// </summary>
    internal static string PickFile { get; set; } = Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
        "ValsaZo", "language.txt");

    /// <summary>The language chosen in Settings; empty means follow Windows.</summary>
    public static string Picked { get; private set; } = "";

    /// <summary>
    /// Column index into Codes and into every Table row; null means it has not been resolved yet.
    /// Every path that sets it (Current through Detect, Use and Choose) gives a value from 0 to 3.
    /// Choose sets it back to null when the user returns to following Windows.
    /// </summary>
    private static int? chosen;
    /// <summary>
    /// Index 1 is "en" in Codes. Detect and Use both fall back to it, so any language outside the
    /// four reads the English column.
    /// </summary>
    private const int Fallback = 1; // English when the system is neither

    /// <summary>
    /// The ??= resolves the index once and keeps it, so a later change of the Windows display
    /// language has no effect until Choose clears chosen. Example: a zh-CN UI culture gives "zh",
    /// which is index 2, and every text property then reads the third column.
    /// </summary>
    private static int Current =>
        chosen ??= Detect(CultureInfo.CurrentUICulture);

    /// <summary>
    /// Two-letter code of the live column, for example "vi" when Current is 3. Font, Language and
    /// Pick all key off it.
    /// </summary>
    public static string Code => Codes[Current];

    /// <summary>Use this language; an unknown code falls back to English.</summary>
    public static void Use(string code) =>
        chosen = System.Array.IndexOf(Codes, code) is var i && i >= 0 ? i : Fallback;

    /// <summary>
    /// Compares only the two-letter ISO language name, so the region is ignored. ko-KR maps to 0.
    /// zh-CN and zh-TW both give "zh" and read the Simplified Chinese column. ja-JP is not in Codes
    /// and lands on English. The invariant culture reports "iv", which also falls back to English.
    /// </summary>
    private static int Detect(CultureInfo culture)
    {
        // Array.IndexOf uses ordinal, case-sensitive string equality, so a match needs exactly one
        // of the four lower-case codes.
        var i = System.Array.IndexOf(Codes, culture.TwoLetterISOLanguageName);
        return i >= 0 ? i : Fallback;
    }

    /// <summary>
    /// Restores the language saved by Choose. Text read before this call caches the detected
    /// column; a successful load then overwrites it through Use, so only words already fetched stay
    /// in the old language. A missing file or folder throws FileNotFoundException or
    /// DirectoryNotFoundException. Both derive from IOException and are swallowed, which leaves
    /// Picked empty and Windows detection in force. Any other exception type propagates.
    /// </summary>
    public static void LoadPick()
    {
        try
        {
            // Trim drops surrounding whitespace and a trailing newline, so a file holding "zh\r\n"
            // still matches. The comparison stays case-sensitive, so "ZH" does not match.
            var code = File.ReadAllText(PickFile).Trim();
            // Content that is not one of the four codes, including an empty file, is ignored and
            // changes neither Picked nor chosen. Use is called only with a code already checked,
            // so its English fallback is not reached from here.
            if (System.Array.IndexOf(Codes, code) >= 0) { Picked = code; Use(code); }
        }
        catch (System.Exception e) when (e is IOException or System.UnauthorizedAccessException) { }
    }

    /// <summary>Keep the pick across runs; empty returns to following Windows.</summary>
    public static void Choose(string code, bool save)
    {
        // Any code outside Codes, including "" or null, becomes "". The rest of the class treats
        // that value as following Windows. Array.IndexOf returns -1 for a null value rather than
        // throwing.
        Picked = System.Array.IndexOf(Codes, code) >= 0 ? code : "";
        // For a real pick this stores its index directly. For following Windows it clears the
        // cache, so the next read of Current runs Detect again on the current UI culture. Example:
        // Choose("", false) on a ko-KR system makes Current 0 at the next read.
        chosen = Picked.Length > 0 ? System.Array.IndexOf(Codes, Picked) : null;
        // With save false only this run changes. The file, and so the next start, keep the
        // previous choice.
        if (!save) return;
        try
        {
            // Returning to following Windows removes the file instead of writing an empty one, so
            // LoadPick finds nothing at the next start and detection applies. File.Delete raises
            // no error when the file is already absent. A missing folder raises
            // DirectoryNotFoundException, which the catch below absorbs.
            if (Picked.Length == 0) File.Delete(PickFile);
            else
            {
                // Creates the folder on the first save and leaves an existing folder as it is. For
                // the default PickFile, GetDirectoryName returns the ValsaZo folder, and the
                // null-forgiving operator relies on that.
                Directory.CreateDirectory(Path.GetDirectoryName(PickFile)!);
                // Writes the bare code with no newline. An IO or permission failure is swallowed,
                // so the pick still holds for this run but is lost at the next start.
                File.WriteAllText(PickFile, Picked);
            }
        }
        catch (System.Exception e) when (e is IOException or System.UnauthorizedAccessException) { }
    }

    /// <summary>A language's own name, shown in the server list and Settings.</summary>
    public static string NameOf(string code) =>
        Names[System.Math.Max(0, System.Array.IndexOf(Codes, code))];

    /// <summary>A font with each screen's glyph set before the default one;
    /// without it Chinese would fall back to the wrong country's serif forms.</summary>
    public static FontFamily Font => FontFor(Code);
    /// <summary>
    /// WPF reads a comma-separated family name as a fallback chain: each character uses the first
    /// family in the list that has a glyph for it. Segoe UI comes first for Latin text. "ko" adds
    /// Malgun Gothic for Hangul, and "zh" adds Microsoft YaHei UI and then Microsoft YaHei. "en",
    /// "vi" and any other code get Segoe UI alone. Each call builds a new FontFamily.
    /// </summary>
    public static FontFamily FontFor(string code) => new(code switch
    {
        "ko" => "Segoe UI, Malgun Gothic",
        "zh" => "Segoe UI, Microsoft YaHei UI, Microsoft YaHei",
        _ => "Segoe UI",
    });
    /// <summary>
    /// Gives the full language tag for the live code through LanguageFor. WPF uses an element's
    /// Language for culture-specific text handling, such as which glyph forms to draw.
    /// </summary>
    public static XmlLanguage Language => LanguageFor(Code);
    /// <summary>
    /// "zh" maps to zh-Hans, which matches the Simplified characters in the table. "en" and any
    /// unknown code map to en-US, so the switch always yields a valid tag.
    /// </summary>
    public static XmlLanguage LanguageFor(string code) =>
        XmlLanguage.GetLanguage(code switch
        {
            "ko" => "ko-KR", "zh" => "zh-Hans", "vi" => "vi-VN", _ => "en-US",
        });

    /// <summary>The name to show for a server: this language first, English next,
    /// then any name there is, so one missing translation never shows as a blank.</summary>
    public static string Pick(IReadOnlyDictionary<string, string> names)
    {
        // Tries the live code, then "en", then the "" key, and returns the first non-empty value.
        // With English live, "en" is simply looked up twice. Example: names {"ko": "", "en":
        // "Seoul"} with Korean live skips the empty Korean entry and returns "Seoul".
        foreach (var code in new[] { Code, Codes[1], "" })
            if (names.TryGetValue(code, out var name) && name.Length > 0) return name;
        // This is reached only when none of the three keys holds a non-empty name. The first
        // non-empty name of another language is used, and with none at all this gives "".
        return names.Values.FirstOrDefault(name => name.Length > 0) ?? "";
    }

    // Rows follow the Codes order.
    private static readonly string[][] Table =
    [
        ["telronex", "ValsaZo", "ValsaZo", "ValsaZo"],                          // 0 AppName
        ["ValsaZo · telronex", "ValsaZo", "ValsaZo", "ValsaZo"],               // 1 WindowTitle
        ["중국에서 한국·일본·미국으로",                                            // 2 Tagline
         "From China to Korea, Japan and the US",
         "从中国连接韩国、日本、美国", "Từ Trung Quốc đến Hàn Quốc, Nhật Bản, Mỹ"],
        ["연결", "Connect", "连接", "Kết nối"],                               // 3 TabConnect
        ["서버", "Servers", "服务器", "Máy chủ"],                             // 4 TabServers
        ["설정", "Settings", "设置", "Cài đặt"],                              // 5 TabSettings
        ["VPN 연결", "VPN connection", "VPN 连接", "Kết nối VPN"],            // 6 TitleConnect
        ["중국에서 한국·일본·미국 서버로 연결합니다.",                            // 7 SubtitleConnect
         "Connect from China to servers in Korea, Japan and the US.",
         "从中国连接到韩国、日本、美国的服务器。",
         "Kết nối từ Trung Quốc đến máy chủ ở Hàn Quốc, Nhật Bản và Mỹ."],
        ["서버를 고르면 연결 화면으로 돌아갑니다. 연결 중이면 새 서버로 바꿔 연결합니다.", // 8 SubtitleServersWin
         "Pick a server to go back to the connection screen. If you’re connected, ValsaZo switches to the new server.",
         "选择服务器后会回到连接页面。如果正在连接，会切换到新的服务器。",
         "Chọn máy chủ để quay lại màn hình kết nối. Nếu đang kết nối, ValsaZo sẽ chuyển sang máy chủ mới."],
        ["연결 환경과 telronex 정보를 확인하세요.",                            // 9 SubtitleSettingsWin
         "Check how your connection is set up and see ValsaZo details.",
         "查看连接环境和 ValsaZo 信息。", "Xem cách kết nối được thiết lập và thông tin ValsaZo."],
        ["선택한 서버", "Selected server", "已选服务器", "Máy chủ đã chọn"],   // 10 SelectedServer
        ["{0} · 자동 연결", "{0} · Automatic", "{0} · 自动连接", "{0} · Tự động"], // 11 AutoServer(name)
        ["추천 서버부터 연결하고, 연결에 실패하면 다른 서버를 시도합니다.",  // 12 AutoServerDetail
         "Connect to the recommended server first. If it fails, try another server.",
         "优先连接推荐服务器，连接失败时尝试其他服务器。",
         "Kết nối máy chủ được đề xuất trước. Nếu thất bại, thử máy chủ khác."],
        ["서버 응답을 받지 못했습니다. 잠시 후 다시 연결해 주세요.",           // 13 AutoServerNoReply
         "The server did not respond. Please try connecting again shortly.",
         "服务器没有响应，请稍后重新连接。",
         "Máy chủ không phản hồi. Vui lòng thử kết nối lại sau ít phút."],
        ["이전 연결을 종료하지 못했습니다. 연결 상태를 확인한 뒤 다시 시도해 주세요.", // 14 AutoServerCleanupFailed
         "The previous connection could not be closed. Check its status before trying again.",
         "无法关闭上一次连接，请检查连接状态后重试。",
         "Không thể đóng kết nối trước. Hãy kiểm tra trạng thái trước khi thử lại."],
        ["서버 준비 중", "Server coming soon", "服务器准备中", "Máy chủ đang chuẩn bị"], // 15 ServerPreparing
        ["한국·일본·미국 서버가 추가되면 여기에 표시됩니다.",                // 16 ServerListHint
         "Servers in Korea, Japan and the US appear here once they’re added.",
         "韩国、日本、美国的服务器上线后会显示在这里。", "Máy chủ ở Hàn Quốc, Nhật Bản và Mỹ sẽ hiện ở đây khi được thêm."],
        ["VPN 연결 또는 해제", "Connect or disconnect the VPN", "连接或断开 VPN", "Kết nối hoặc ngắt VPN"], // 17 PowerDescription
        ["VPN 전원", "VPN power", "VPN 开关", "Nút nguồn VPN"],               // 18 PowerName
        ["연결 상태", "Connection status", "连接状态", "Trạng thái kết nối"], // 19 ConnectionStatus
        ["중국 · 출발", "China · From", "中国 · 出发", "Trung Quốc · Từ"],   // 20 RouteOrigin
        ["{0} · 연결 목표", "{0} · To", "{0} · 目的地", "{0} · Đến"],        // 21 RouteTarget(name)
        ["OFFLINE", "OFFLINE", "离线", "NGOẠI TUYẾN"],                        // 22 BadgeOffline
        ["CONNECTING", "CONNECTING", "连接中", "ĐANG KẾT NỐI"],                // 23 BadgeConnecting
        ["CONNECTED", "CONNECTED", "已连接", "ĐÃ KẾT NỐI"],                    // 24 BadgeConnected
        ["WAITING", "WAITING", "等待中", "ĐANG CHỜ"],                          // 25 BadgeWaiting
        ["연결 안 됨", "Not connected", "未连接", "Chưa kết nối"],            // 26 StatusOffline
        ["연결하기", "Connect", "连接", "Kết nối"],                           // 27 ConnectAction
        ["연결 해제", "Disconnect", "断开连接", "Ngắt kết nối"],              // 28 DisconnectAction
        ["처리 중", "Working…", "处理中", "Đang xử lý"],                       // 29 BusyAction
        ["아직 준비된 서버가 없습니다.", "No server is available yet.",
         "暂时还没有可用的服务器。", "Chưa có máy chủ nào."],              // 30 NoServerYet
        ["{0}에 연결합니다.", "Ready to connect to {0}.", "将连接到 {0}。", "Sẵn sàng kết nối đến {0}."], // 31 ConnectTo(name)
        ["서버 등록 중", "Registering with the server", "正在注册服务器", "Đang đăng ký với máy chủ"], // 32 Registering
        ["이 기기의 공개키를 서버에 등록하고 있습니다.",                      // 33 RegisteringDetail
         "Registering this device’s public key with the server.",
         "正在向服务器注册本设备的公钥。", "Đang đăng ký khóa công khai của thiết bị này với máy chủ."],
        ["스텔스 연결 확인 중", "Checking the stealth connection", "正在检查隐身连接", "Đang kiểm tra kết nối ẩn"], // 34 StealthChecking
        ["일반 HTTPS처럼 보이는 연결을 확인하고 있습니다.",                  // 35 StealthCheckingDetail
         "Checking a connection that looks like ordinary HTTPS.",
         "正在检查看起来像普通 HTTPS 的连接。", "Đang kiểm tra kết nối trông như HTTPS thông thường."],
        ["잠시만 기다려 주세요.", "Please wait a moment.", "请稍候。", "Vui lòng đợi một chút."], // 36 PleaseWait
        ["서버 응답 확인", "Server is responding", "服务器响应正常", "Máy chủ đang phản hồi"], // 37 ReplyOk
        ["서버 응답 대기 중", "Waiting for the server",
         "等待服务器响应", "Đang chờ máy chủ phản hồi"],                   // 38 ReplyWaiting
        ["터널은 켜져 있습니다. 응답이 계속 없으면 연결을 끊고 다시 연결해 보세요.", // 39 ReplyWaitingDetail
         "The tunnel is on. If there’s still no reply, disconnect and connect again.",
         "隧道已开启。如果一直没有响应，请断开后重新连接。",
         "Đường hầm đang bật. Nếu vẫn không có phản hồi, hãy ngắt rồi kết nối lại."],
        ["{0} · 스텔스 연결", "{0} · Stealth connection", "{0} · 隐身连接", "{0} · Kết nối ẩn"], // 40 ConnectedStealth(name)
        ["{0} · WireGuard 연결", "{0} · WireGuard connection", "{0} · WireGuard 连接", "{0} · Kết nối WireGuard"], // 41 ConnectedWireguard(name)
        ["{0} · 터널 상태 확인 중", "{0} · Checking the tunnel", "{0} · 正在检查隧道状态", "{0} · Đang kiểm tra đường hầm"], // 42 TunnelChecking(name)
        ["↓ 받은 데이터", "↓ Received", "↓ 已接收", "↓ Đã nhận"],          // 43 Received
        ["↑ 보낸 데이터", "↑ Sent", "↑ 已发送", "↑ Đã gửi"],               // 44 Sent
        ["최근 서버 응답", "Last server reply", "最近服务器响应", "Phản hồi gần nhất"], // 45 LastReply
        ["대기 중", "Waiting", "等待中", "Đang chờ"],                          // 46 WaitingShort
        ["스텔스 + WIREGUARD  ·  기기별 키 자동 발급  ·  암호화 저장",           // 47 FeaturesLine
         "STEALTH + WIREGUARD  ·  A KEY FOR EACH DEVICE  ·  ENCRYPTED STORAGE",
         "隐身连接 + WIREGUARD  ·  每台设备自动生成密钥  ·  加密保存",
         "ẨN + WIREGUARD  ·  MỖI THIẾT BỊ MỘT KHÓA  ·  LƯU MÃ HÓA"],
        ["준비 중", "Coming soon", "准备中", "Sắp có"],                        // 48 ComingSoon
        ["서버가 추가되면 앱 업데이트로 표시됩니다.",                          // 49 ComingSoonDetail
         "New servers arrive with app updates.",
         "服务器上线后会通过应用更新显示。", "Máy chủ mới sẽ có qua bản cập nhật ứng dụng."],
        ["이 기기 등록됨", "Registered on this device", "本设备已注册", "Đã đăng ký trên thiết bị này"], // 50 RegisteredHere
        ["처음 연결할 때 자동 등록", "Registers itself on first connection",
         "首次连接时自动注册", "Tự đăng ký khi kết nối lần đầu"],          // 51 AutoRegister
        ["직접 추가한 서버", "Servers you added", "手动添加的服务器", "Máy chủ bạn đã thêm"], // 52 ImportedServers
        ["운영 서버 준비 중", "Servers coming soon", "服务器准备中", "Máy chủ đang chuẩn bị"], // 53 ServersNone
        ["운영 서버 {0}대", "Servers: {0}", "服务器 {0} 台", "{0} máy chủ"], // 54 ServersCount(n)
        ["연결됨", "Connected", "已连接", "Đã kết nối"],                       // 55 MarkConnected
        ["✓ 선택됨", "✓ Selected", "✓ 已选择", "✓ Đã chọn"],                 // 56 MarkSelected
        ["{0} 선택", "Select {0}", "选择 {0}", "Chọn {0}"],                   // 57 SelectNamed(name)
        ["이름 변경", "Rename", "重命名", "Đổi tên"],                         // 58 Rename
        ["서버 이름 변경", "Rename server", "重命名服务器", "Đổi tên máy chủ"], // 59 RenameTitle
        ["서버 이름을 저장하지 못했습니다.", "Couldn’t save the server name.",
         "无法保存服务器名称。", "Không lưu được tên máy chủ."],          // 60 RenameFailed
        ["서버 삭제", "Delete server", "删除服务器", "Xóa máy chủ"],         // 61 DeleteServer
        ["삭제", "Delete", "删除", "Xóa"],                                    // 62 Delete
        ["\'{0}\' 서버 설정을 이 기기에서 삭제할까요?",                        // 63 DeleteConfirmNamed(name)
         "Delete the settings for ‘{0}’ from this device?",
         "要从本设备删除“{0}”的服务器设置吗？", "Xóa cài đặt máy chủ ‘{0}’ khỏi thiết bị này?"],
        ["저장", "Save", "保存", "Lưu"],                                      // 64 Save
        ["가입 코드", "Sign-up code", "注册码", "Mã đăng ký"],                 // 65 CodeTitle
        ["운영자에게 받은 가입 코드를 넣고 [시작하기]를 누르세요.",            // 66 CodeBody
         "Enter the sign-up code we sent you, then press Start.",
         "输入我们发给你的注册码，然后按“开始使用”。",
         "Nhập mã đăng ký chúng tôi đã gửi cho bạn rồi nhấn Bắt đầu."],
        ["시작하기", "Start", "开始使用", "Bắt đầu"],                          // 67 CodeStart
        ["가입 코드 바꾸기", "Change sign-up code", "更换注册码", "Đổi mã đăng ký"], // 68 CodeChange
        ["아직 넣지 않았습니다.", "Not entered yet.", "尚未输入。", "Chưa nhập."], // 69 CodeNone
        ["가입 코드가 아닙니다. 받은 그대로 PL-로 시작하는 코드를 넣어 주세요.", // 70 CodeFormat
         "That isn’t a sign-up code. Enter the code starting with PL- exactly as you received it.",
         "这不是注册码。请按收到的样子输入以 PL- 开头的注册码。",
         "Đây không phải mã đăng ký. Hãy nhập đúng mã bắt đầu bằng PL- như bạn đã nhận."],
        ["이용 기간: {0}까지", "Plan ends: {0}", "使用期限：{0}", "Hạn sử dụng: {0}"], // 71 AccountUntil
        ["이용 기간: 제한 없음", "Plan ends: no end date",
         "使用期限：无期限", "Hạn sử dụng: không giới hạn"],                 // 72 AccountNoEnd
        ["가입 코드를 넣어야 연결할 수 있습니다.", "Enter your sign-up code to connect.",
         "请先输入注册码再连接。", "Hãy nhập mã đăng ký để kết nối."],      // 73 ErrCodeRequired
        ["가입 코드가 맞지 않습니다. 받은 코드를 다시 확인해 주세요.",         // 74 ErrBadCode
         "That sign-up code isn’t right. Please check the code you received.",
         "注册码不正确，请核对收到的注册码。",
         "Mã đăng ký không đúng. Hãy kiểm tra lại mã đã nhận."],
        ["이용 기간이 끝났습니다. 운영자에게 연장을 요청해 주세요.",          // 75 ErrExpired
         "Your plan has ended. Please ask us to extend it.",
         "使用期限已到，请联系我们续期。", "Đã hết hạn sử dụng. Hãy liên hệ chúng tôi để gia hạn."],
        ["이용이 중지된 가입 코드입니다. 운영자에게 문의해 주세요.",          // 76 ErrBlocked
         "This sign-up code has been stopped. Please contact us.",
         "此注册码已停用，请联系我们。", "Mã đăng ký này đã bị dừng. Hãy liên hệ chúng tôi."],
        ["요금제의 동시 접속 기기 수만큼 이미 연결되어 있습니다. 다른 기기의 연결을 끊고 2~3분 뒤에 다시 연결해 주세요.", // 77 ErrDeviceLimit
         "Your plan’s devices are all connected right now. Disconnect another device, then try again in 2–3 minutes.",
         "套餐允许同时在线的设备都已连接。请断开其他设备，2～3 分钟后再连接。",
         "Số thiết bị kết nối cùng lúc của gói đã đủ. Hãy ngắt kết nối một thiết bị khác rồi thử lại sau 2–3 phút."],
        ["이번 달 데이터를 다 썼습니다. {0}에 다시 채워집니다. 더 필요하면 운영자에게 데이터 추가를 요청해 주세요.", // 78 ErrDataLimit(date)
         "You’ve used up this month’s data. It renews on {0}. Need more now? Ask us to add data.",
         "本月流量已用完，将于 {0} 恢复。如需更多流量，请联系我们加购。",
         "Bạn đã dùng hết dữ liệu tháng này. Dữ liệu sẽ được làm mới vào {0}. Cần thêm ngay? Hãy liên hệ chúng tôi để mua thêm."],
        ["이번 달 데이터를 다 썼습니다. 더 필요하면 운영자에게 데이터 추가를 요청해 주세요.", // 79 ErrDataLimitNodate
         "You’ve used up this month’s data. Need more now? Ask us to add data.",
         "本月流量已用完。如需更多流量，请联系我们加购。",
         "Bạn đã dùng hết dữ liệu tháng này. Cần thêm ngay? Hãy liên hệ chúng tôi để mua thêm."],
        ["남은 데이터: {0} / {1} ({2} 갱신)", "Data left: {0} of {1} (renews {2})",
         "剩余流量：{0} / {1}（{2} 更新）", "Dữ liệu còn lại: {0} / {1} (làm mới {2})"], // 80 DataLeft(left, total, renews)
        ["새 버전이 나왔습니다", "A new version is out",
         "有新版本", "Đã có phiên bản mới"],                                // 81 UpdateTitle
        ["telronex {0}이 나왔습니다(지금 쓰는 버전: {1}). 다운로드 페이지에서 Windows 파일(ZIP)을 받은 뒤, 패스랩을 끄고 압축을 풀어 새 ValsaZo.exe를 실행해 주세요. 설정과 가입 코드는 남습니다.\n\n지금 다운로드 페이지를 열까요?", // 82 UpdateBodyWin(latest, current)
         "ValsaZo {0} is out (you have {1}). Download the Windows file (ZIP) from the download page, close ValsaZo, unzip it and run the new ValsaZo.exe. Your settings and sign-up code stay.\n\nOpen the download page now?",
         "ValsaZo {0} 已发布（当前版本：{1}）。请在下载页面下载 Windows 文件（ZIP），先关闭 ValsaZo，再解压并运行新的 ValsaZo.exe。设置和注册码都会保留。\n\n现在打开下载页面吗？",
         "Đã có ValsaZo {0} (bạn đang dùng {1}). Hãy tải tệp Windows (ZIP) từ trang tải về, đóng ValsaZo, giải nén rồi chạy ValsaZo.exe mới. Cài đặt và mã đăng ký vẫn được giữ.\n\nMở trang tải về ngay bây giờ?"],
        ["언어 · Language", "Language", "语言 · Language", "Ngôn ngữ · Language"], // 83 LanguageTitle
        ["telronex 화면에 쓸 언어를 고릅니다. 누르면 바로 바뀝니다.", // 84 LanguageBodyWin
         "Pick the language ValsaZo shows. It changes right away.",
         "选择 ValsaZo 的显示语言，点一下立即切换。", "Chọn ngôn ngữ hiển thị của ValsaZo. Bấm là đổi ngay."],
        ["Windows 언어 따르기", "Same as Windows", "跟随 Windows", "Theo Windows"], // 85 LanguageAuto
        ["연결을 끊은 뒤 언어를 바꿀 수 있습니다.", "Disconnect first, then change the language.",
         "请先断开连接，再切换语言。", "Hãy ngắt kết nối trước rồi đổi ngôn ngữ."], // 86 LanguageDisconnectFirst
        ["연결 방식", "How it connects", "连接方式", "Cách kết nối"],            // 87 HowTitle
        ["패스랩이 운영하는 한국·일본·미국 서버에 먼저 스텔스 방식(VLESS + REALITY, 일반 HTTPS처럼 보이는 연결)으로 연결하고, 안 되면 WireGuard로 연결합니다.", // 88 HowBodyWin
         "ValsaZo connects to its own servers in Korea, Japan and the US in stealth mode first (VLESS + REALITY, a connection that looks like ordinary HTTPS) and uses WireGuard if that doesn’t work.",
         "ValsaZo 先用隐身方式（VLESS + REALITY，看起来像普通 HTTPS 的连接）连接自营的韩国、日本、美国服务器，不行再改用 WireGuard。",
         "ValsaZo kết nối đến máy chủ riêng ở Hàn Quốc, Nhật Bản và Mỹ bằng chế độ ẩn trước (VLESS + REALITY, kết nối trông như HTTPS thông thường); nếu không được sẽ dùng WireGuard."],
        ["스텔스 엔진 파일(engine 폴더)이 없습니다. 패스랩을 다시 설치해 주세요.", // 89 EngineMissing
         "The stealth engine files (engine folder) are missing. Please reinstall ValsaZo.",
         "缺少隐身引擎文件（engine 文件夹），请重新安装 ValsaZo。", "Thiếu tệp công cụ ẩn (thư mục engine). Hãy cài lại ValsaZo."],
        ["스텔스 엔진이 포함되어 있습니다.", "The stealth engine is included.", "已包含隐身引擎。", "Đã có sẵn công cụ ẩn."], // 90 EngineOk
        ["WireGuard 엔진은 없습니다. 스텔스가 막힐 때 쓰는 예비 방식이며, 아래 버튼으로 공식 엔진을 설치할 수 있습니다.", // 91 WgMissing
         "The WireGuard engine isn’t installed. It’s the backup for when stealth is blocked, and you can install the official engine with the button below.",
         "未安装 WireGuard 引擎。它是隐身连接被封锁时的备用方式，可以用下方按钮安装官方引擎。",
         "Chưa cài công cụ WireGuard. Đây là cách dự phòng khi chế độ ẩn bị chặn; bạn có thể cài công cụ chính thức bằng nút bên dưới."],
        ["예비용 WireGuard 엔진도 준비되어 있습니다.", "The backup WireGuard engine is ready too.", "备用的 WireGuard 引擎也已就绪。", "Công cụ WireGuard dự phòng cũng đã sẵn sàng."], // 92 WgOk
        ["WireGuard 공식 설치 페이지 열기", "Install the official WireGuard engine",
         "安装 WireGuard 官方引擎", "Cài công cụ WireGuard chính thức"],    // 93 InstallWireguard
        ["Windows VPN 연결에는 관리자 권한이 필요합니다.", "A VPN connection on Windows needs administrator rights.",
         "在 Windows 上建立 VPN 连接需要管理员权限。", "Kết nối VPN trên Windows cần quyền quản trị viên."], // 94 AdminNeeded
        ["데이터와 개인정보", "Data and privacy", "数据与隐私", "Dữ liệu và quyền riêng tư"], // 95 PrivacyTitle
        ["처음 연결할 때 이 PC에서 키를 만들고 공개키만 서버에 등록합니다. 개인키는 PC 밖으로 나가지 않으며 설정과 함께 Windows 암호화 저장소(DPAPI)에 보관합니다. 광고·분석 SDK와 원격 진단 전송은 포함하지 않습니다. 서버는 요금제 확인을 위해 가입 코드별 데이터 사용량(업로드와 다운로드 합계)만 세고, 방문한 사이트는 기록하지 않습니다.", // 96 PrivacyBodyWin
         "On the first connection this PC makes its own key and registers only the public key with the server. The private key never leaves the PC and is kept with the settings in Windows encrypted storage (DPAPI). There are no ad or analytics SDKs and no remote diagnostics. For your plan, the server counts only how much data each sign-up code uses (upload plus download); it does not record the sites you visit.",
         "首次连接时，这台电脑会自己生成密钥，只把公钥注册到服务器。私钥不会离开这台电脑，和设置一起保存在 Windows 加密存储（DPAPI）中。应用不含广告和统计 SDK，也不发送远程诊断数据。为核对套餐，服务器只统计每个注册码使用的流量（上传与下载合计），不记录你访问的网站。",
         "Lần kết nối đầu, máy tính này tự tạo khóa và chỉ đăng ký khóa công khai với máy chủ. Khóa riêng không rời khỏi máy tính và được lưu cùng cài đặt trong kho mã hóa của Windows (DPAPI). Ứng dụng không có SDK quảng cáo hay phân tích và không gửi dữ liệu chẩn đoán từ xa. Để đối chiếu gói dịch vụ, máy chủ chỉ đếm lượng dữ liệu mỗi mã đăng ký đã dùng (tổng tải lên và tải xuống), không ghi lại các trang web bạn truy cập."],
        ["연결 범위", "What the tunnel covers", "连接范围", "Phạm vi kết nối"],   // 97 ScopeTitle
        ["스텔스 연결에서는 중국 사이트(중국 주소와 중국 사이트 목록)를 VPN 없이 바로 연결해 빠르게 열고, 나머지 IPv4 트래픽은 모두 터널로 보냅니다. 중국 사이트 주소는 중국 DNS에서, 나머지는 서버를 거쳐 찾고, 그 밖의 DNS 조회는 터널 밖으로 나가지 못하게 막아 오염된 응답을 받지 않습니다. 바로 가는 트래픽은 데이터 사용량에 들어가지 않습니다. WireGuard 연결은 모든 IPv4 트래픽을 터널로 보냅니다. 서버는 IPv4로만 내보내므로 IPv6 연결은 막히고 새지 않습니다. 연결을 해제하면 이 앱의 VPN 보호도 종료됩니다.", // 98 ScopeBodyWin
         "In stealth mode, sites in mainland China (Chinese addresses and a list of Chinese sites) open directly, without the VPN, so they stay fast; all other IPv4 traffic goes through the tunnel. Chinese sites are looked up with Chinese DNS, everything else through the server, and other DNS lookups can’t leave the tunnel, so you don’t get tampered answers. Direct traffic doesn’t count toward your data. A WireGuard connection sends all IPv4 traffic through the tunnel. The server only sends traffic out over IPv4, so IPv6 connections are blocked rather than leaked. When you disconnect, this app’s VPN protection ends.",
         "隐身连接时，中国大陆的网站（中国 IP 和中国网站列表）不走 VPN、直接连接，速度不受影响；其他 IPv4 流量都走隧道。中国网站用国内 DNS 解析，其他域名通过服务器解析，其余 DNS 查询不能绕出隧道，不会收到被污染的结果。直连流量不计入套餐流量。WireGuard 连接会让所有 IPv4 流量走隧道。服务器只通过 IPv4 转发，所以 IPv6 连接会被拦截，不会泄露。断开连接后，本应用的 VPN 保护也随之结束。",
         "Ở chế độ ẩn, các trang web ở Trung Quốc đại lục (địa chỉ Trung Quốc và danh sách trang Trung Quốc) được kết nối trực tiếp, không qua VPN, nên vẫn nhanh; mọi lưu lượng IPv4 khác đi qua đường hầm. Trang Trung Quốc được tra cứu bằng DNS Trung Quốc, còn lại tra cứu qua máy chủ, và các truy vấn DNS khác không thể ra ngoài đường hầm, nên bạn không nhận kết quả bị làm sai lệch. Lưu lượng đi trực tiếp không tính vào dung lượng gói. Kết nối WireGuard đưa toàn bộ lưu lượng IPv4 qua đường hầm. Máy chủ chỉ chuyển tiếp qua IPv4, nên kết nối IPv6 bị chặn chứ không bị rò rỉ. Khi ngắt kết nối, lớp bảo vệ VPN của ứng dụng cũng kết thúc."],
        ["창을 닫아도 패스랩은 작업 표시줄 오른쪽 아래 알림 영역(트레이)에서 계속 실행되고 연결도 유지됩니다. 끝내려면 그 아이콘을 오른쪽 클릭해 [종료]를 누르세요. 처음 실행하면 바탕화면과 시작 메뉴에 바로가기를 만듭니다. 이용권은 홈페이지(vpnshop.example)에서 삽니다.", // 99 AboutBodyWin
         "Closing the window keeps ValsaZo running in the notification area at the bottom right of the taskbar, still connected. To quit, right-click its icon there and choose Quit. On first start ValsaZo adds shortcuts to the desktop and the Start menu. Plans are bought at vpnshop.example.",
         "关闭窗口后，ValsaZo 会在任务栏右下角的通知区域（托盘）继续运行，连接保持不变。要退出，请右键点击那里的图标并选择“退出”。首次运行时会在桌面和开始菜单创建快捷方式。套餐请在官网 vpnshop.example 购买。",
         "Khi đóng cửa sổ, ValsaZo vẫn chạy ở vùng thông báo (khay hệ thống) góc dưới bên phải thanh tác vụ và vẫn giữ kết nối. Để thoát, bấm chuột phải vào biểu tượng đó rồi chọn Thoát. Lần chạy đầu, ValsaZo tạo lối tắt trên màn hình nền và menu Start. Gói dịch vụ được mua tại vpnshop.example."],
        ["WireGuard 설정 파일 가져오기 (관리자 시험용)", "Import a WireGuard config file (admin testing)",
         "导入 WireGuard 配置文件（管理员测试用）", "Nhập tệp cấu hình WireGuard (quản trị viên thử nghiệm)"], // 100 ImportButton
        ["WireGuard 서버 설정 가져오기 (관리자 시험용)",                        // 101 ImportDialogTitle
         "Import WireGuard server settings (admin testing)",
         "导入 WireGuard 服务器设置（管理员测试用）",
         "Nhập cài đặt máy chủ WireGuard (quản trị viên thử nghiệm)"],
        ["WireGuard 설정", "WireGuard config", "WireGuard 配置", "Cấu hình WireGuard"], // 102 ImportFilterName
        ["오픈소스 안내", "Open-source notices", "开源声明", "Thông báo mã nguồn mở"], // 103 Licenses
        ["서버를 고르고 전원 버튼을 누르면 연결됩니다.", "Pick a server and press the power button to connect.",
         "选择服务器后按电源按钮即可连接。", "Chọn máy chủ rồi nhấn nút nguồn để kết nối."], // 104 NoticeDefault
        ["저장한 서버 설정을 읽지 못했습니다. 암호화 저장소를 확인해 주세요.", // 105 StoreReadFailed
         "Couldn’t read the saved server settings. Check the encrypted storage.",
         "无法读取已保存的服务器设置，请检查加密存储。",
         "Không đọc được cài đặt máy chủ đã lưu. Hãy kiểm tra kho lưu trữ mã hóa."],
        ["{0}개 서버를 암호화해 저장했습니다. 서버 목록 아래 \'{1}\'에 있습니다.", // 106 ImportSavedCount(n, section)
         "Saved and encrypted {0} server(s). You’ll find them under ‘{1}’ in the server list.",
         "已加密保存 {0} 个服务器，在服务器列表下方的“{1}”中。",
         "Đã mã hóa và lưu {0} máy chủ. Xem trong mục ‘{1}’ ở cuối danh sách máy chủ."],
        ["설정 파일을 읽거나 저장하지 못했습니다.",                           // 107 ImportFailed
         "Couldn’t read or save the config file.",
         "无法读取或保存配置文件。", "Không đọc hoặc lưu được tệp cấu hình."],
        ["IPv4 + IPv6 전체", "All IPv4 + IPv6", "全部 IPv4 + IPv6", "Toàn bộ IPv4 + IPv6"], // 108 RoutingAll
        ["IPv4 전체 · IPv6 미포함", "All IPv4 · no IPv6", "全部 IPv4 · 不含 IPv6", "Toàn bộ IPv4 · không gồm IPv6"], // 109 RoutingIpv4
        ["지정된 네트워크만", "Selected networks only", "仅指定网络", "Chỉ các mạng được chỉ định"], // 110 RoutingSome
        ["설정 파일은 128KB 이하여야 합니다.", "The config file must be 128 KB or smaller.",
         "配置文件不能超过 128KB。", "Tệp cấu hình không được lớn hơn 128 KB."], // 111 ErrConfigSize
        ["WireGuard 설정 형식을 확인해 주세요.", "Check the WireGuard config format.",
         "请检查 WireGuard 配置格式。", "Hãy kiểm tra định dạng cấu hình WireGuard."], // 112 ErrConfigFormat
        ["지원하지 않는 설정 항목입니다. 명령 실행 설정은 사용할 수 없습니다.", // 113 ErrConfigUnsupported
         "Unsupported setting. Settings that run commands aren’t allowed.",
         "不支持的配置项。不能使用执行命令的配置。",
         "Có mục cấu hình không được hỗ trợ. Không được dùng cấu hình chạy lệnh."],
        ["같은 구역의 설정 항목이 중복되었습니다.", "A setting appears twice in the same section.",
         "同一分节中有重复的配置项。", "Có mục cấu hình bị lặp trong cùng một phần."], // 114 ErrConfigDuplicate
        ["잘못된 서버 식별자입니다.", "Invalid server ID.", "服务器标识无效。", "Mã máy chủ không hợp lệ."], // 115 ErrServerId
        ["잘못된 스텔스 식별자입니다.", "Invalid stealth ID.", "隐身连接标识无效。", "Mã kết nối ẩn không hợp lệ."], // 116 ErrStealthId
        ["잘못된 프로필 식별자입니다.", "Invalid profile ID.", "配置标识无效。", "Mã hồ sơ không hợp lệ."], // 117 ErrProfileId
        ["각 Peer에 PublicKey, Endpoint, AllowedIPs가 필요합니다.",            // 118 ErrPeerFieldsWin
         "Each Peer needs a PublicKey, an Endpoint and AllowedIPs.",
         "每个 Peer 都需要 PublicKey、Endpoint 和 AllowedIPs。",
         "Mỗi Peer cần có PublicKey, Endpoint và AllowedIPs."],
        ["Interface는 맨 위에 한 번만 지정해야 합니다.", "[Interface] must come first, exactly once.",
         "[Interface] 只能出现一次，并且必须在最前面。",
         "[Interface] phải ở đầu và chỉ xuất hiện một lần."], // 119 ErrInterfaceOnce
        ["지원하지 않는 설정 구역입니다.", "Unsupported config section.", "不支持的配置分节。", "Mục cấu hình không được hỗ trợ."], // 120 ErrSection
        ["VPN 키 형식이 올바르지 않습니다.", "Invalid VPN key format.", "VPN 密钥格式不正确。", "Định dạng khóa VPN không đúng."], // 121 ErrKeyFormat
        ["IP 주소와 CIDR 형식을 확인해 주세요.", "Check the IP addresses and CIDR format.",
         "请检查 IP 地址和 CIDR 格式。", "Hãy kiểm tra địa chỉ IP và định dạng CIDR."], // 122 ErrCidr
        ["서버 주소와 포트를 확인해 주세요.", "Check the server address and port.", "请检查服务器地址和端口。", "Hãy kiểm tra địa chỉ và cổng máy chủ."], // 123 ErrEndpoint
        ["포트·MTU·연결 유지 값이 올바르지 않습니다.", "Invalid port, MTU or keepalive value.",
         "端口、MTU 或保活值不正确。", "Giá trị cổng, MTU hoặc keepalive không đúng."], // 124 ErrNumbers
        ["DNS 설정을 확인해 주세요.", "Check the DNS settings.", "请检查 DNS 设置。", "Hãy kiểm tra cài đặt DNS."], // 125 ErrDns
        ["Interface의 키·주소와 Peer의 키·주소·경로가 필요합니다.",           // 126 ErrRequired
         "The Interface needs a key and an address, and each Peer needs a key, an address and routes.",
         "Interface 需要密钥和地址，Peer 需要密钥、地址和路由。",
         "Interface cần khóa và địa chỉ; Peer cần khóa, địa chỉ và tuyến."],
        ["서버 인증서가 앱에 등록된 정보와 다릅니다. 앱을 최신 버전으로 업데이트해 주세요.", // 127 ErrCert
         "The server’s certificate doesn’t match the one in the app. Please update the app to the latest version.",
         "服务器证书与应用内登记的信息不一致，请把应用更新到最新版本。",
         "Chứng chỉ của máy chủ không khớp với thông tin trong ứng dụng. Hãy cập nhật ứng dụng lên phiên bản mới nhất."],
        ["서버에 연결하지 못했습니다. 인터넷 연결을 확인하거나 다른 서버를 선택해 주세요.", // 128 ErrUnreachable
         "Couldn’t reach the server. Check your internet connection or choose another server.",
         "无法连接服务器。请检查网络，或选择其他服务器。", "Không kết nối được máy chủ. Hãy kiểm tra Internet hoặc chọn máy chủ khác."],
        ["서버가 잘못된 연결 정보를 보냈습니다. 잠시 후 다시 시도해 주세요.",   // 129 ErrBadAnswer
         "The server sent invalid connection details. Please try again shortly.",
         "服务器返回了错误的连接信息，请稍后再试。", "Máy chủ gửi thông tin kết nối không hợp lệ. Hãy thử lại sau ít phút."],
        ["서버 정보가 앱과 다릅니다. 앱을 최신 버전으로 업데이트해 주세요.",     // 130 ErrMismatch
         "The server’s details don’t match the app. Please update the app to the latest version.",
         "服务器信息与应用不一致，请把应用更新到最新版本。",
         "Thông tin máy chủ không khớp với ứng dụng. Hãy cập nhật ứng dụng lên phiên bản mới nhất."],
        ["등록 요청이 많습니다. 잠시 후 다시 시도해 주세요.", "Too many registration requests. Please try again shortly.",
         "注册请求过多，请稍后再试。", "Có quá nhiều yêu cầu đăng ký. Hãy thử lại sau ít phút."], // 131 ErrTooMany
        ["이 서버는 지금 새 기기를 받을 수 없습니다. 다른 서버를 선택해 주세요.", // 132 ErrFull
         "This server can’t take new devices right now. Please choose another server.",
         "此服务器暂时无法接入新设备，请选择其他服务器。",
         "Máy chủ này hiện không nhận thêm thiết bị mới. Hãy chọn máy chủ khác."],
        ["서버가 등록을 거절했습니다 (HTTP {0}). 앱을 최신 버전으로 업데이트해 주세요.", // 133 ErrRejected(code)
         "The server refused the registration (HTTP {0}). Please update the app to the latest version.",
         "服务器拒绝了注册（HTTP {0}），请把应用更新到最新版本。",
         "Máy chủ đã từ chối đăng ký (HTTP {0}). Hãy cập nhật ứng dụng lên phiên bản mới nhất."],
        ["터널 시작 중", "Starting the tunnel", "正在启动隧道", "Đang khởi động đường hầm"], // 134 TunnelStarting
        ["패스랩이 이미 실행 중입니다.", "ValsaZo is already running.", "ValsaZo 已在运行。", "ValsaZo đang chạy rồi."], // 135 AlreadyRunning
        ["연결을 준비하지 못했습니다. 잠시 후 다시 시도해 주세요.", "Couldn’t prepare the connection. Please try again shortly.",
         "无法准备连接，请稍后再试。", "Không chuẩn bị được kết nối. Hãy thử lại sau ít phút."], // 136 ErrPrepare
        ["WireGuard 엔진을 먼저 설치해 주세요. 설치한 뒤 다시 연결하면 됩니다.", // 137 InstallWgFirst
         "Please install the WireGuard engine first, then connect again.",
         "请先安装 WireGuard 引擎，安装后再连接即可。", "Hãy cài công cụ WireGuard trước, sau đó kết nối lại."],
        ["스텔스 연결로 서버 응답을 확인했습니다.", "The server answered over the stealth connection.",
         "已通过隐身连接收到服务器响应。", "Máy chủ đã phản hồi qua kết nối ẩn."], // 138 StealthOkNotice
        ["스텔스 연결이 되지 않았습니다. 잠시 후 다시 시도하거나, WireGuard 엔진을 설치하면 다른 방식으로도 연결할 수 있습니다.", // 139 StealthFailedNoWg
         "The stealth connection didn’t work. Try again shortly, or install the WireGuard engine to connect another way.",
         "隐身连接没有成功。请稍后再试，或安装 WireGuard 引擎改用另一种方式连接。",
         "Kết nối ẩn không thành công. Hãy thử lại sau ít phút, hoặc cài công cụ WireGuard để kết nối theo cách khác."],
        ["스텔스 연결이 되지 않아 WireGuard로 연결합니다.", "Stealth didn’t work, so ValsaZo is connecting with WireGuard.",
         "隐身连接不成功，改用 WireGuard 连接。", "Kết nối ẩn không thành công, chuyển sang WireGuard."], // 140 StealthFallback
        ["서버 응답은 실제 WireGuard handshake로 확인합니다.", "Server replies are confirmed by real WireGuard handshakes.",
         "服务器响应以实际的 WireGuard 握手为准。", "Phản hồi của máy chủ được xác nhận bằng bắt tay WireGuard thực tế."], // 141 WgHandshakeNotice
        ["연결을 해제하고 있어요", "Disconnecting",
         "正在断开连接", "Đang ngắt kết nối"],                              // 142 Disconnecting
        ["VPN 연결이 해제되었습니다.", "The VPN is disconnected.", "VPN 已断开。", "Đã ngắt kết nối VPN."], // 143 DisconnectedNotice
        ["스텔스 연결이 끊어졌습니다. 다시 연결해 주세요.", "The stealth connection dropped. Please connect again.",
         "隐身连接已断开，请重新连接。", "Kết nối ẩn đã bị ngắt. Hãy kết nối lại."], // 144 StealthDropped
        ["터널 서비스가 종료되었습니다.", "The tunnel service has stopped.", "隧道服务已停止。", "Dịch vụ đường hầm đã dừng."], // 145 TunnelServiceEnded
        ["연결 상태를 읽지 못했습니다. 잠시 후 다시 확인합니다.", "Couldn’t read the connection status. Checking again shortly.",
         "无法读取连接状态，稍后会再次检查。", "Không đọc được trạng thái kết nối. Sẽ kiểm tra lại sau ít phút."], // 146 StatusReadFailed
        ["설치 프로그램을 열지 못했습니다. wireguard.com에서 공식 엔진을 설치해 주세요.", "Couldn’t open the installer. Please install the official engine from wireguard.com.",
         "无法打开安装程序，请从 wireguard.com 安装官方引擎。",
         "Không mở được trình cài đặt. Hãy cài công cụ chính thức từ wireguard.com."], // 147 InstallerFailed
        ["연결 작업이 끝난 뒤 종료해 주세요.", "Please wait for the connection step to finish before quitting.",
         "请等连接操作完成后再退出。", "Hãy đợi thao tác kết nối xong rồi mới thoát."], // 148 FinishBeforeExit
        ["VPN 연결을 해제하고 패스랩을 종료할까요?", "Disconnect the VPN and quit ValsaZo?",
         "要断开 VPN 并退出 ValsaZo 吗？", "Ngắt VPN và thoát ValsaZo?"],   // 149 QuitConfirm
        ["ValsaZo 종료", "Quit ValsaZo", "退出 ValsaZo", "Thoát ValsaZo"],    // 150 QuitTitle
        ["열기", "Open", "打开", "Mở"],                                       // 151 TrayOpen
        ["종료", "Quit", "退出", "Thoát"],                                    // 152 TrayQuit
        ["패스랩이 계속 실행 중입니다", "ValsaZo is still running",
         "ValsaZo 仍在运行", "ValsaZo vẫn đang chạy"],                     // 153 TrayRunningTitle
        ["창을 닫아도 연결은 그대로입니다. 오른쪽 아래 알림 영역의 ValsaZo 아이콘(안 보이면 ^ 화살표 안)을 누르면 다시 열리고, 오른쪽 클릭하면 종료할 수 있습니다.", // 154 TrayRunningBody
         "Closing the window keeps the connection. Click the ValsaZo icon in the notification area at the bottom right (behind the ^ arrow if you don’t see it) to open it again, or right-click it to quit.",
         "关闭窗口后连接保持不变。点击右下角通知区域的 ValsaZo 图标（看不到时在 ^ 箭头里）可重新打开，右键点击可退出。",
         "Đóng cửa sổ không làm ngắt kết nối. Bấm biểu tượng ValsaZo ở vùng thông báo góc dưới bên phải (nếu không thấy, hãy mở mũi tên ^) để mở lại, hoặc bấm chuột phải để thoát."],
        ["압축 파일 안에서 바로 실행되었습니다. 압축을 모두 푼 다음, 푼 폴더의 ValsaZo.exe를 실행해 주세요. 그래야 스텔스 연결이 되고 바탕화면·시작 메뉴 바로가기도 생깁니다.", // 155 RunFromZip
         "ValsaZo was started from inside the ZIP file. Extract all files first, then run ValsaZo.exe in the extracted folder: stealth mode needs the other files, and ValsaZo then adds shortcuts to the desktop and the Start menu.",
         "ValsaZo 是直接从压缩包里打开的。请先解压全部文件，再运行解压后文件夹里的 ValsaZo.exe：隐身连接需要其他文件，之后也会在桌面和开始菜单创建快捷方式。",
         "ValsaZo đang chạy trực tiếp từ trong tệp ZIP. Hãy giải nén toàn bộ trước, rồi chạy ValsaZo.exe trong thư mục đã giải nén: chế độ ẩn cần các tệp khác, và sau đó ValsaZo sẽ tạo lối tắt trên màn hình nền và menu Start."],
        ["WireGuard 엔진이 없습니다. 설정에서 공식 설치 프로그램을 실행해 주세요.", "The WireGuard engine isn’t installed. Run the official installer from Settings.",
         "未安装 WireGuard 引擎，请在设置中运行官方安装程序。", "Chưa cài công cụ WireGuard. Hãy chạy trình cài đặt chính thức trong Cài đặt."], // 156 ErrWgMissing
        ["터널이 시작되지 않았습니다. 설정과 엔진을 확인해 주세요.", "The tunnel didn’t start. Check the settings and the engine.",
         "隧道没有启动，请检查设置和引擎。", "Đường hầm không khởi động. Hãy kiểm tra cài đặt và công cụ."], // 157 ErrTunnelNotStarted
        ["잘못된 프로필입니다.", "Invalid profile.", "配置无效。", "Hồ sơ không hợp lệ."], // 158 ErrProfileInvalid
        ["연결 해제에 필요한 WireGuard 엔진을 찾을 수 없습니다.", "Can’t find the WireGuard engine needed to disconnect.",
         "找不到断开连接所需的 WireGuard 引擎。", "Không tìm thấy công cụ WireGuard cần để ngắt kết nối."], // 159 ErrWgMissingStop
        ["터널 서비스 종료를 확인하지 못했습니다.", "Couldn’t confirm that the tunnel service stopped.",
         "无法确认隧道服务已停止。", "Không xác nhận được dịch vụ đường hầm đã dừng."], // 160 ErrServiceStop
        ["VPN 엔진을 실행하지 못했습니다.", "Couldn’t start the VPN engine.", "无法启动 VPN 引擎。", "Không chạy được công cụ VPN."], // 161 ErrEngineStart
        ["VPN 엔진 응답 시간이 초과되었습니다.", "The VPN engine took too long to respond.", "VPN 引擎响应超时。", "Công cụ VPN phản hồi quá lâu."], // 162 ErrEngineTimeout
        ["VPN 엔진이 요청을 처리하지 못했습니다. 서버 설정과 관리자 권한을 확인해 주세요.", "The VPN engine couldn’t handle the request. Check the server settings and administrator rights.",
         "VPN 引擎无法处理该请求，请检查服务器设置和管理员权限。",
         "Công cụ VPN không xử lý được yêu cầu. Hãy kiểm tra cài đặt máy chủ và quyền quản trị viên."], // 163 ErrEngineFailed
        ["한국", "Korea", "韩国", "Hàn Quốc"],                                // 164 CountryKr
        ["일본", "Japan", "日本", "Nhật Bản"],                                // 165 CountryJp
        ["미국", "United States", "美国", "Mỹ"],                              // 166 CountryUs
    ];

    /// <summary>
    /// The row is the number in each Table row's trailing comment. Every row must hold four entries
    /// in Codes order. A row that is short a column throws IndexOutOfRangeException, and only while
    /// that language is live.
    /// </summary>
    private static string Text(int row) => Table[row][Current];
    /// <summary>
    /// Fills the {n} placeholders with args formatted by the thread's current culture, which
    /// nothing in this class sets. Numbers and dates in args therefore follow Windows settings,
    /// while the words follow the picked column. A column that uses fewer placeholders than args
    /// drops the extra arguments. A column that names an {n} beyond the args throws
    /// FormatException.
    /// </summary>
    private static string Format(int row, params object[] args) =>
        string.Format(CultureInfo.CurrentCulture, Table[row][Current], args);

    // ---- Words the views use directly -------------------------------------

    public static string AppName => Text(0);
    /// <summary>
    /// Each property reads the table again on every get, so text fetched after Choose or Use comes
    /// from the new column. The class raises no change event, so a view must read again to refresh
    /// what it already shows.
    /// </summary>
    public static string WindowTitle => Text(1);
    public static string Tagline => Text(2);
    /// <summary>
    /// The three tab labels are plain reads. A control given the string once keeps it until it is
    /// assigned again.
    /// </summary>
    public static string TabConnect => Text(3);
    public static string TabServers => Text(4);
    public static string TabSettings => Text(5);
    public static string TitleConnect => Text(6);
    public static string SubtitleConnect => Text(7);
    public static string SubtitleServersWin => Text(8);
    public static string SubtitleSettingsWin => Text(9);
    public static string SelectedServer => Text(10);
    /// <summary>
    /// The single argument is the server name. With English live, AutoServer("Tokyo") returns
    /// "Tokyo · Automatic". The Korean, Chinese and Vietnamese columns also put the name first,
    /// followed by their own word for automatic.
    /// </summary>
    public static string AutoServer(object a0) => Format(11, a0);
    public static string AutoServerDetail => Text(12);
    public static string AutoServerNoReply => Text(13);
    public static string AutoServerCleanupFailed => Text(14);
    public static string ServerPreparing => Text(15);
    public static string ServerListHint => Text(16);
    public static string PowerDescription => Text(17);
    public static string PowerName => Text(18);
    public static string ConnectionStatus => Text(19);
    public static string RouteOrigin => Text(20);
    /// <summary>
    /// The counterpart of RouteOrigin, which takes no argument. With English live,
    /// RouteTarget(CountryJp) yields "Japan · To", and the country word comes from the same column.
    /// </summary>
    public static string RouteTarget(object a0) => Format(21, a0);

    /// <summary>
    /// The four badge words are upper-case English in both the Korean and the English column. Only
    /// the Chinese and Vietnamese columns translate them.
    /// </summary>
    public static string BadgeOffline => Text(22);
    public static string BadgeConnecting => Text(23);
    public static string BadgeConnected => Text(24);
    public static string BadgeWaiting => Text(25);
    public static string StatusOffline => Text(26);
    public static string ConnectAction => Text(27);
    public static string DisconnectAction => Text(28);
    public static string BusyAction => Text(29);
    public static string NoServerYet => Text(30);
    /// <summary>
    /// With English live, ConnectTo("Tokyo") gives "Ready to connect to Tokyo.". The placeholder
    /// sits at the end in English, Chinese and Vietnamese, and at the start in Korean, so callers
    /// pass only the name and never build the sentence themselves.
    /// </summary>
    public static string ConnectTo(object a0) => Format(31, a0);
    public static string Registering => Text(32);
    public static string RegisteringDetail => Text(33);
    public static string StealthChecking => Text(34);
    public static string StealthCheckingDetail => Text(35);
    public static string PleaseWait => Text(36);
    /// <summary>
    /// ReplyOk and ReplyWaiting are the two reply states. ReplyWaitingDetail gives the longer text
    /// for the waiting state only.
    /// </summary>
    public static string ReplyOk => Text(37);
    public static string ReplyWaiting => Text(38);
    public static string ReplyWaitingDetail => Text(39);
    /// <summary>
    /// ConnectedStealth and ConnectedWireguard differ only in the mode word. Both take the server
    /// name as their one argument, in the same position in every column.
    /// </summary>
    public static string ConnectedStealth(object a0) => Format(40, a0);
    public static string ConnectedWireguard(object a0) => Format(41, a0);
    public static string TunnelChecking(object a0) => Format(42, a0);
    public static string Received => Text(43);
    public static string Sent => Text(44);
    public static string LastReply => Text(45);
    public static string WaitingShort => Text(46);
    public static string FeaturesLine => Text(47);
    public static string ComingSoon => Text(48);
    public static string ComingSoonDetail => Text(49);
    public static string RegisteredHere => Text(50);
    public static string AutoRegister => Text(51);
    public static string ImportedServers => Text(52);
    public static string ServersNone => Text(53);
    /// <summary>
    /// With English live, ServersCount(3) yields "Servers: 3". Vietnamese puts the count first,
    /// giving "3 máy chủ". An int argument is formatted without group separators.
    /// </summary>
    public static string ServersCount(object a0) => Format(54, a0);
    public static string MarkConnected => Text(55);
    public static string MarkSelected => Text(56);
    public static string SelectNamed(object a0) => Format(57, a0);
    public static string Rename => Text(58);
    public static string RenameTitle => Text(59);
    public static string RenameFailed => Text(60);
    public static string DeleteServer => Text(61);
    public static string Delete => Text(62);
    /// <summary>
    /// The single argument is the server name. A name that contains braces is inserted as it is,
    /// because string.Format parses only the format string, not its arguments.
    /// </summary>
    public static string DeleteConfirmNamed(object a0) => Format(63, a0);
    public static string Save => Text(64);
    public static string CodeTitle => Text(65);
    public static string CodeBody => Text(66);
    public static string CodeStart => Text(67);
    public static string CodeChange => Text(68);
    public static string CodeNone => Text(69);
    public static string CodeFormat => Text(70);
    /// <summary>
    /// Takes the end value as an object. A DateTime is formatted by Format with the thread's
    /// current culture, while a string is inserted unchanged.
    /// </summary>
    public static string AccountUntil(object a0) => Format(71, a0);
    public static string AccountNoEnd => Text(72);
    public static string ErrCodeRequired => Text(73);
    public static string ErrBadCode => Text(74);
    public static string ErrExpired => Text(75);
    public static string ErrBlocked => Text(76);
    public static string ErrDeviceLimit => Text(77);
    /// <summary>
    /// Takes the renewal value for {0}. ErrDataLimitNodate below is the same message without that
    /// sentence, for when no renewal value is available.
    /// </summary>
    public static string ErrDataLimit(object a0) => Format(78, a0);
    public static string ErrDataLimitNodate => Text(79);
    /// <summary>
    /// The argument order is left, total, renewal, and every column uses the same three indexes.
    /// Example with English live: DataLeft("2 GB", "10 GB", r) gives "Data left: 2 GB of 10 GB
    /// (renews r)".
    /// </summary>
    public static string DataLeft(object a0, object a1, object a2) => Format(80, a0, a1, a2);

    public static string UpdateTitle => Text(81);
    /// <summary>
    /// {0} is the newer version and {1} is the running one. Every column ends with a blank line and
    /// a yes-or-no question, so the text fits a prompt with two answers.
    /// </summary>
    public static string UpdateBodyWin(object a0, object a1) => Format(82, a0, a1);
    public static string LanguageTitle => Text(83);
    public static string LanguageBodyWin => Text(84);
    public static string LanguageAuto => Text(85);
    public static string LanguageDisconnectFirst => Text(86);
    public static string HowTitle => Text(87);
    public static string HowBodyWin => Text(88);
    /// <summary>
    /// EngineMissing and EngineOk, then WgMissing and WgOk, are the missing and present states for
    /// the two engines.
    /// </summary>
    public static string EngineMissing => Text(89);
    public static string EngineOk => Text(90);
    public static string WgMissing => Text(91);
    public static string WgOk => Text(92);
    public static string InstallWireguard => Text(93);
    public static string AdminNeeded => Text(94);
    public static string PrivacyTitle => Text(95);
    public static string PrivacyBodyWin => Text(96);
    public static string ScopeTitle => Text(97);
    public static string ScopeBodyWin => Text(98);
    public static string AboutBodyWin => Text(99);
    public static string ImportButton => Text(100);
    public static string ImportDialogTitle => Text(101);
    public static string ImportFilterName => Text(102);

    public static string Licenses => Text(103);
    public static string NoticeDefault => Text(104);
    public static string StoreReadFailed => Text(105);
    /// <summary>
    /// {0} is the count and {1} the section name. Example: with English live, ImportSavedCount(2,
    /// ImportedServers) gives "Saved and encrypted 2 server(s). You’ll find them under ‘Servers you
    /// added’ in the server list." ImportedServers is read at the same moment, so both parts come
    /// from the same column.
    /// </summary>
    public static string ImportSavedCount(object a0, object a1) => Format(106, a0, a1);
    public static string ImportFailed => Text(107);
    /// <summary>
    /// Three labels for what a tunnel routes: IPv4 and IPv6, IPv4 only, or selected networks. Which
    /// one applies is not decided here.
    /// </summary>
    public static string RoutingAll => Text(108);
    public static string RoutingIpv4 => Text(109);
    public static string RoutingSome => Text(110);
    /// <summary>
    /// These configuration messages, like every Err property, only return text and do no checking.
    /// For example, ErrConfigSize states a 128 KB limit in words, but nothing in this class
    /// enforces that limit.
    /// </summary>
    public static string ErrConfigSize => Text(111);
    public static string ErrConfigFormat => Text(112);
    public static string ErrConfigUnsupported => Text(113);
    public static string ErrConfigDuplicate => Text(114);
    public static string ErrServerId => Text(115);
    public static string ErrStealthId => Text(116);
    public static string ErrProfileId => Text(117);
    public static string ErrPeerFieldsWin => Text(118);
    public static string ErrInterfaceOnce => Text(119);
    public static string ErrSection => Text(120);
    public static string ErrKeyFormat => Text(121);
    public static string ErrCidr => Text(122);
    public static string ErrEndpoint => Text(123);
    public static string ErrNumbers => Text(124);
    public static string ErrDns => Text(125);
    public static string ErrRequired => Text(126);
    public static string ErrCert => Text(127);
    public static string ErrUnreachable => Text(128);
    public static string ErrBadAnswer => Text(129);
    public static string ErrMismatch => Text(130);
    public static string ErrTooMany => Text(131);
    public static string ErrFull => Text(132);
    /// <summary>
    /// Inserts the HTTP status it is given. With English live, ErrRejected(403) reads "The server
    /// refused the registration (HTTP 403). Please update the app to the latest version."
    /// </summary>
    public static string ErrRejected(object a0) => Format(133, a0);
    public static string TunnelStarting => Text(134);
    public static string AlreadyRunning => Text(135);
    public static string ErrPrepare => Text(136);
    public static string InstallWgFirst => Text(137);
    public static string StealthOkNotice => Text(138);
    /// <summary>
    /// StealthFailedNoWg and StealthFallback are the two outcomes of a failed stealth attempt: one
    /// when the WireGuard engine is absent, the other when the connection moves on to WireGuard.
    /// </summary>
    public static string StealthFailedNoWg => Text(139);
    public static string StealthFallback => Text(140);
    public static string WgHandshakeNotice => Text(141);
    public static string Disconnecting => Text(142);
    public static string DisconnectedNotice => Text(143);
    public static string StealthDropped => Text(144);
    public static string TunnelServiceEnded => Text(145);
    public static string StatusReadFailed => Text(146);
    public static string InstallerFailed => Text(147);
    public static string FinishBeforeExit => Text(148);
    public static string QuitConfirm => Text(149);
    public static string QuitTitle => Text(150);
    /// <summary>
    /// The tray words are read each time they are fetched. A menu built once keeps the language
    /// that was live when it was built.
    /// </summary>
    public static string TrayOpen => Text(151);
    public static string TrayQuit => Text(152);
    public static string TrayRunningTitle => Text(153);
    public static string TrayRunningBody => Text(154);
    public static string RunFromZip => Text(155);
    public static string ErrWgMissing => Text(156);
    public static string ErrTunnelNotStarted => Text(157);
    public static string ErrProfileInvalid => Text(158);
    public static string ErrWgMissingStop => Text(159);
    public static string ErrServiceStop => Text(160);
    public static string ErrEngineStart => Text(161);
    /// <summary>
    /// ErrEngineStart, ErrEngineTimeout and ErrEngineFailed cover three separate engine failures:
    /// it did not start, it did not answer in time, or it answered with a failure.
    /// </summary>
    public static string ErrEngineTimeout => Text(162);
    public static string ErrEngineFailed => Text(163);
    /// <summary>
    /// The three country rows are reached directly and also through CountryName below.
    /// </summary>
    public static string CountryKr => Text(164);
    public static string CountryJp => Text(165);
    public static string CountryUs => Text(166);
    /// <summary>
    /// Maps only the upper-case codes KR, JP and US, compared case-sensitively. Any other value,
    /// including "kr" or "DE", comes back unchanged, so an unknown country shows its raw code
    /// rather than a blank. Each call reads the table, so the name follows the live language.
    /// </summary>
    public static string CountryName(string code) => code switch
    {
        "KR" => CountryKr,
        "JP" => CountryJp,
        "US" => CountryUs,
        _ => code,
    };

}
