using System.Text.Json;

namespace Zennerix.Core.Changes;

/// <summary>
/// 부팅 도우미 — 시작 프로그램을 분류해 끌 만한 항목을 순서대로 추천하고,
/// 조치 전·뒤의 평균 부팅 시간을 비교한다.
/// </summary>
public static class BootHelper
{
    public const string StateFileName = "부팅도우미.json";

    /// <summary>
    /// 켜진 시작 항목을 분류하고 추천 순으로 번호를 붙인다.
    /// 보안·Windows·장치 도구는 그대로 두고, 부팅을 늦춘 기록이 있는 항목을 먼저 놓는다.
    /// </summary>
    public static List<BootCandidate> Classify(
        IEnumerable<StartupEntry> entries,
        IEnumerable<string> slowBootNames,
        IEnumerable<string>? avProducts = null)
    {
        var slowNames = slowBootNames.Where(n => !string.IsNullOrWhiteSpace(n)).Select(Norm).ToList();
        // Product names of 2 characters or fewer are dropped so they cannot match almost any
        // command.
        var av = (avProducts ?? []).Where(a => a.Length > 2).Select(Norm).ToList();
        var list = new List<BootCandidate>();

        foreach (var e in entries.Where(e => e.Enabled))
        {
            // Name, command and file stem are searched together, so a keyword in any of them
            // counts.
            var hay = Norm(e.Name + " " + e.Command + " " + FileStem(e.Command));
            var hits = slowNames.Count(s => Matches(s, e));
            // The arms are checked top to bottom and the first match wins. Security, Windows and
            // device items stay Keep even when they slowed boot, because those arms come before
            // the slow-boot check.
            var (advice, reason) = (0) switch
            {
                _ when hay.Contains("zennerix", StringComparison.Ordinal) =>
                    (BootAdvice.Keep, "Zennerix (자동 점검·감시)"),
                _ when Security.Any(k => hay.Contains(k, StringComparison.Ordinal))
                    || av.Any(a => hay.Contains(a, StringComparison.Ordinal)) =>
                    (BootAdvice.Keep, "백신·보안 프로그램 — 끄면 보호가 늦게 시작되거나 꺼짐"),
                _ when InWindowsDir(e.Command) =>
                    (BootAdvice.Keep, "Windows 구성요소"),
                _ when Device.Any(k => hay.Contains(k, StringComparison.Ordinal)) =>
                    (BootAdvice.Keep, "장치 도구 — 끄면 터치패드·소리·단축키가 안 될 수 있음"),
                _ when hits > 0 =>
                    (BootAdvice.Off, $"최근 30일 부팅을 {hits}번 늦춤"),
                _ when Banking.Any(k => hay.Contains(k, StringComparison.Ordinal)) =>
                    (BootAdvice.Ask, "은행·관공서 보안 프로그램 — 인터넷 뱅킹을 자주 안 하면 꺼도 됨 (사이트에 들어가면 필요할 때 다시 실행됨)"),
                _ when Updater.Any(k => hay.Contains(k, StringComparison.Ordinal)) =>
                    (BootAdvice.Ask, "업데이트 확인 도우미 — 꺼도 프로그램을 열면 업데이트함"),
                _ when Apps.Any(k => Word(hay, k)) =>
                    (BootAdvice.Ask, "메신저·런처·AI·도구 앱 — 꺼도 필요할 때 직접 열면 됨"),
                _ => (BootAdvice.Ask, "무엇인지 모르면 그대로 두세요 (부팅을 늦춘 기록 없음)"),
            };
            // The tier is read from the start of the reason text, so rewording an Ask reason in
            // the switch above can silently move it to tier 4.
            var pri = advice switch
            {
                BootAdvice.Keep => 9,                       // 그대로 둘 항목 → 맨 뒤
                BootAdvice.Off => 1,                        // 1순위: 느린 항목
                BootAdvice.Ask when reason.StartsWith("업데이트", StringComparison.Ordinal) ||
                    reason.StartsWith("메신저", StringComparison.Ordinal) => 2,  // 2순위: 업데이트 도우미·앱
                BootAdvice.Ask when reason.StartsWith("은행", StringComparison.Ordinal) => 3, // 3순위
                _ => 4,                                     // 미분류
            };
            list.Add(new BootCandidate(0, e, advice, reason, hits) { Priority = pri });
        }

        // Numbers are assigned only after sorting, as 1, 2, 3 in display order. Pick matches on
        // these numbers, so they are valid only against this same list.
        return list
            .OrderBy(c => c.Priority).ThenByDescending(c => c.SlowCount)
            .ThenBy(c => c.Entry.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select((c, i) => c with { No = i + 1 })
            .ToList();
    }

    /// <summary>
    /// 부팅을 늦춘 이름(정규화됨)이 이 시작 항목을 가리키는가.
    /// 파일 줄기 또는 항목 이름과 3자 이상에서 같거나 한쪽이 다른 쪽을 포함하면 맞다고 본다.
    /// </summary>
    public static bool Matches(string slowNorm, StartupEntry e)
    {
        // Both sides need at least 3 characters. For example, slow name "onedrive.exe" matches
        // stem "onedrive" because one contains the other.
        bool Has(string c, string d) => c.Length >= 3 && d.Length >= 3 &&
            (c == d || c.Contains(d, StringComparison.Ordinal) ||
            d.Contains(c, StringComparison.Ordinal));
        if (slowNorm.Length < 3) return false;
        var stem = Norm(FileStem(e.Command));
        var name = Norm(e.Name);
        // The last check strips the extension and any folder from the slow name before comparing
        // it with the stem.
        return Has(slowNorm, stem) || Has(slowNorm, name) ||
            Has(Norm(Path.GetFileNameWithoutExtension(slowNorm)), stem);
    }

    /// <summary>
    /// 쉼표로 구분한 번호 목록으로 선택한다. `추천` 은 느린 항목만.
    /// 그대로 둘 항목(Keep)은 고르지 않는다.
    /// </summary>
    public static List<BootCandidate> Pick(IReadOnlyList<BootCandidate> list, string spec)
    {
        spec = spec.Trim();
        if (spec == "추천" || spec == "recommended")
            return list.Where(c => c.Advice == BootAdvice.Off).ToList();

        // Tokens that are not integers become -1, which never equals a No (they start at 1).
        // Repeated numbers collapse in the set, and an empty spec selects nothing.
        var nos = spec.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(s => int.TryParse(s, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : -1).ToHashSet();
        // A Keep item is skipped even if its number is typed.
        return list.Where(c => nos.Contains(c.No) && c.Advice != BootAdvice.Keep).ToList();
    }

    /// <summary>조치 상태 + 부팅 시간 기록 → 조치 전·뒤 평균 부팅 시간을 비교한 한 줄.</summary>
    public static string Effect(BootHelperState s, IReadOnlyList<(DateTime Boot, double Duration)> boots)
    {
        if (s.AppliedUtc is not { } at)
            return "아직 부팅 도우미로 끈 항목이 없습니다.";
        // Only boots strictly after the apply time count as after.
        var after = boots.Where(b => b.Boot > at).Select(b => b.Duration).ToList();
        if (s.BeforeSeconds.Count == 0)
            return "조치 전 부팅 시간 기록이 없어 비교할 수 없습니다.";
        var pre = s.BeforeSeconds.Average();
        if (after.Count == 0)
            return $"조치 전 평균 {pre:0}초 ({s.BeforeSeconds.Count}회). 조치 뒤 부팅 기록이 아직 없습니다 — PC 를 다시 켠 뒤 확인하세요.";
        var post = after.Average();

        // For example, 60 s before and 45 s after gives 25% faster. 40 s before and 50 s after
        // gives -25%, which is below -10, so the undo hint is added.
        var pct = (pre - post) / pre * 100;
        // Invariant culture keeps the number format the same on every locale.
        return string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"부팅 시간: 조치 전 평균 {pre:0}초 ({s.BeforeSeconds.Count}회) → 조치 후 평균 {post:0}초 ({after.Count}회) · {(pct >= 0 ? "빨라짐" : "느려짐")} {Math.Abs(pct):0}% (계산: (전 − 후) ÷ 전)")
            + (pct < -10 ? " — 오히려 느려졌습니다. [되돌리기]를 권합니다." : "");
    }

    private static string Norm(string s) => s.Trim().ToLowerInvariant();

    /// <summary>짧은 키(≤5자)는 단어 경계로만 맞춘다.</summary>
    private static bool Word(string hay, string k)
    {
        // Keys of 5 characters or fewer need non-alphanumeric neighbours, so "line" does not match
        // inside "online".
        if (k.Length > 5) return hay.Contains(k, StringComparison.Ordinal);
        for (int i = 0; (i = hay.IndexOf(k, i, StringComparison.Ordinal)) >= 0; i += k.Length)
        {
            bool l = i == 0 || !char.IsLetterOrDigit(hay[i - 1]);
            bool r = i + k.Length >= hay.Length || !char.IsLetterOrDigit(hay[i + k.Length]);
            if (l && r) return true;
        }
        return false;
    }

    /// <summary>우선순위 번호 → 표시 이름.</summary>
    public static string Tier(int priority) => priority switch
    {
        1 => "1순위 · 먼저 끄기",
        2 => "2순위 · 꺼도 됨",
        3 => "3순위 · 안 쓰면 끄기",
        4 => "4순위 · 모르면 그대로",
        _ => "잠금 · 그대로"
    };

    /// <summary>명령줄에서 실행 파일 이름(확장자 제외)을 뽑는다 (따옴표 안 또는 첫 실행 확장자까지).</summary>
    public static string FileStem(string command)
    {
        var c = command.Trim();
        if (c.Length == 0) return "";
        string path;
        if (c[0] == '"')
        {
            var q = c.IndexOf('"', 1);
            // An unclosed quote, or an empty pair `""`, falls back to stripping the quotes.
            path = q > 1 ? c[1..q] : c.Trim('"');
        }
        else
        {
            // The earliest known extension after the first character ends the path. For example,
            // `C:\Apps\tool.exe --x` becomes `C:\Apps\tool.exe`, which gives "tool".
            var ext = new[] { ".exe", ".lnk", ".bat", ".cmd", ".url", ".vbs", ".com" }
                .Select(x => (e: x, i: c.IndexOf(x, StringComparison.OrdinalIgnoreCase)))
                .Where(x => x.i > 0).OrderBy(x => x.i).FirstOrDefault();
            // With no extension, a string containing a backslash is kept whole, so folders with
            // spaces survive. Otherwise the first space-separated token is used.
            path = ext.e != null ? c[..(ext.i + ext.e.Length)]
                : c.Contains('\\') ? c : c.Split(' ')[0];
        }
        // Characters the path API rejects give an empty stem instead of an exception.
        try { return Path.GetFileNameWithoutExtension(path.Replace('/', '\\').Split('\\').Last()); }
        catch (ArgumentException) { return ""; }
    }

    private static bool InWindowsDir(string command)
    {
        // Lowercasing and turning / into \ let both slash styles and unexpanded %windir% or
        // %systemroot% match.
        var l = Norm(command).Replace('/', '\\');
        return l.Contains("\\windows\\system32\\", StringComparison.Ordinal) ||
               l.Contains("\\windows\\syswow64\\", StringComparison.Ordinal) ||
               l.Contains("%windir%", StringComparison.Ordinal) ||
               l.Contains("%systemroot%", StringComparison.Ordinal);
    }

    /// <summary>백신·보안 프로그램 — 느려도 그대로 둔다.</summary>
    private static readonly string[] Security = [
        "alyac", "ayagent", "aysvc", "ayrtsrv", "v3 ", "v3lite", "v3l", "v3ui", "v3medic",
        "asdsvc", "ahnlab v3", "ahnlab policy agent",
        "defender", "securityhealth", "windows security",
        "avast", "avg", "kaspersky", "norton",
        "symantec", "mcafee", "eset", "bitdefender", "sophos", "trend micro", "malwarebytes",
        "hauri", "virobot", "webroot", "f-secure", "panda", "zonealarm", "comodo"];

    /// <summary>은행·관공서 보안 프로그램.</summary>
    private static readonly string[] Banking = [
        "anysign", "crossex", "crosscert", "veraport", "wizvera", "aps engine", "yettiesoft",
        "safe transaction", "astx", "touchen", "raonsecure", "nprotect", "inca", "ipinside",
        "interezen", "delfino", "magicline", "dreamsecurity", "ksign", "inisafe", "initech",
        "xecure", "softforum", "kings", "unisign", "signkorea", "yessign", "keysharp", "nos ",
        "nosstarter", "keypro", "secukit", "printsafer", "markany"];

    /// <summary>업데이트 확인 도우미.</summary>
    private static readonly string[] Updater = [
        "update", "updater", "updt", "autoupdate", "jusched", "adobe arm", "adobearm",
        "googleupdate", "softwareupdate", "csdupdate"];

    /// <summary>메신저·런처·AI·도구 앱 — 짧은 키는 단어 경계로 맞춘다(Word).</summary>
    private static readonly string[] Apps = [
        "kakaotalk", "kakao", "line", "discord", "telegram", "whatsapp", "slack", "zoom", "teams",
        "skype", "steam", "epic games", "epicgameslauncher", "battle.net", "riot", "origin",
        "ea desktop", "ubisoft", "spotify", "itunes", "melon",
        "chatgpt", "copilot", "claude", "gemini", "perplexity", "docker",
        "alcapture", "alpen", "alnotify", "alsee", "alzip", "bandizip", "bandiview", "honeyview",
        "everything",
        "notion", "evernote", "dropbox", "google drive", "naver mybox", "mybox",
        "whale", "msedge", "edge", "chrome", "opera", "brave", "firefox",
        "genspark",
        "speakly", "ccleaner", "utorrent", "bittorrent"];

    /// <summary>장치 도구(터치패드·소리·그래픽·단축키 등) — 그대로 둔다.</summary>
    private static readonly string[] Device = [
        "realtek", "rtkaud", "rthdvcpl", "synaptics", "syntp", "elantech", "etdctrl", "alps",
        "igfx", "intel(r) graphics", "intel graphics", "nvidia", "nvbackend", "amd ", "radeon",
        "dolby", "waves", "maxx", "conexant", "smartaudio", "bluetooth", "touchpad", "wacom",
        "hotkey", "fnkey", "fn key",
        "asus", "lenovo vantage", "dell ", "dellsupport", "hp hotkey", "samsung settings",
        "lg control", "msi center", "dragon center",
        "thunderbolt"];
}
