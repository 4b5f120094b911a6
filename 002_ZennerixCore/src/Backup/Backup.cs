namespace Zennerix.Core.Backup;

/// <summary>BitLocker 볼륨 상태 해석과 표시 문구.</summary>
public static class BitLockerStateExt
{
    /// <summary>
    /// 상태 해석. 판정 순서: ① 조회 자체가 실패 = Unknown(판정 못함) ② 볼륨이 없음 = 암호화되지 않음(NotEncrypted)
    /// ③ 보호 상태를 알 수 없고 변환 상태 값도 없음 = Locked ④ 그 밖에는 변환 상태로 판정한다.
    /// 순서를 바꾸면 '미확인'이 거짓 '암호화되지 않음'으로 표시된다.
    /// ConversionStatus 코드 (Win32_EncryptableVolume):
    ///   0 = 암호화 해제됨, 1 = 암호화 완료, 2 = 암호화 중, 3 = 해독 중, 4 = 암호화 일시중단, 5 = 해독 일시중단.
    /// </summary>
    public static BitLockerState Interpret(bool queryOk, bool found, int? protection, int? conversion) => !queryOk
        ? BitLockerState.Unknown
        : !found ? BitLockerState.NotEncrypted
        : protection == 2 && conversion == null ? BitLockerState.Locked  // 보호 상태를 알 수 없고 변환 상태 값도 없는 응답 = 잠금 중
        : conversion switch
        {
            1 => protection == 1 ? BitLockerState.Encrypted : BitLockerState.Suspended,
            2 or 4 => BitLockerState.Encrypting,
            3 or 5 => BitLockerState.Decrypting,
            0 => BitLockerState.NotEncrypted,                            // 볼륨은 있으나 암호화되지 않음
            _ => protection == 2 ? BitLockerState.Locked : BitLockerState.NotEncrypted
        };

    /// <summary>
    /// Every state without its own arm, Unknown included, falls to the "could not check" text, so a
    /// new enum value shows that text until it gets an arm.
    /// </summary>
    public static string Korean(this BitLockerState s) => s switch
    {
        BitLockerState.Encrypted => "BitLocker 암호화됨",
        BitLockerState.Suspended => "BitLocker 암호화돼 있으나 보호가 일시 중단됨 (키가 드라이브에 평문으로 있어 누구나 읽을 수 있음)",
        BitLockerState.Encrypting => "BitLocker 암호화 진행 중 (끝나기 전에는 일부가 암호화되지 않음)",
        BitLockerState.Decrypting => "BitLocker 해독 진행 중",
        BitLockerState.Locked => "BitLocker로 잠겨 있음 (잠금 해제해야 백업 가능)",
        BitLockerState.NotEncrypted => "암호화되지 않음",
        _ => "암호화 상태를 확인하지 못함",
    };

    /// <summary>
    /// Only Encrypted counts as protecting; Suspended, Encrypting, Decrypting and Locked all return
    /// false.
    /// </summary>
    public static bool Protects(this BitLockerState s) => s == BitLockerState.Encrypted;
}

/// <summary>
/// 백업의 정해진 규칙. 사용자가 고르지 않고 앱이 항상 같게 한다.
/// </summary>
public static class BackupRules
{
    /// <summary>백업 드라이브 안에 있는 식별 파일. 이게 있어야 Zennerix가 건 백업 드라이브로 인정한다.</summary>
    public const string MarkerName = "Zennerix_백업드라이브.txt";

    /// <summary>루트 폴더 이름.</summary>
    public const string RootFolder = "Zennerix백업";

    /// <summary>설정·앱목록 백업 폴더 이름.</summary>
    public const string SettingsFolder = "설정·앱목록";

    /// <summary>개인 파일 백업 폴더 이름.</summary>
    public const string FilesFolder = "개인파일";

    /// <summary>유지하는 설정 백업 개수. 넘으면 오래된 것부터 정리한다.</summary>
    public const int KeepSnapshots = 8;

    /// <summary>첫 이미지가 필요로 하는 여유 배수.</summary>
    public const double FirstImageFactor = 1.1;

    /// <summary>이미 이미지가 있을 때 한 개 더 만드는 데 필요하다고 잡은 여유. 보수적으로 잡은 가정값이다.</summary>
    public const long NextImageBytes = 20L * 1024 * 1024 * 1024;

    /// <summary>파일 특성: 오프라인(O 속성).</summary>
    public const int AttrOffline = 4096;

    /// <summary>파일 특성: 데이터에 접근하면 클라우드에서 내려받음.</summary>
    public const int AttrRecallOnDataAccess = 4194304;

    /// <summary>파일 특성: 열면 클라우드에서 내려받음.</summary>
    public const int AttrRecallOnOpen = 262144;

    /// <summary>드라이버 백업 폴더 이름.</summary>
    public const string DriverFolder = "드라이버";

    /// <summary>드라이버 목록 지문을 적어 두는 파일 이름.</summary>
    public const string DriverFingerprintFile = "zennerix_driver_fingerprint.txt";

    /// <summary>유지하는 드라이버 백업 개수.</summary>
    public const int KeepDriverCopies = 2;

    /// <summary>설정 백업 이름 형태: <c>설정_yyyyMMdd_HHmm</c>.</summary>
    private static readonly System.Text.RegularExpressions.Regex SnapshotRx = new("^설정_\\d{8}_\\d{4}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// 공간 부족 판단에 쓰는 시스템 이미지 크기 추정치.
    /// 첫 백업은 <paramref name="systemUsedBytes"/> × <see cref="FirstImageFactor"/>,
    /// 이미 이미지가 있으면 <see cref="NextImageBytes"/>.
    /// </summary>
    public static long ImageSpaceNeeded(bool hasPreviousImage, long systemUsedBytes) =>
        hasPreviousImage ? NextImageBytes : (long)(systemUsedBytes * FirstImageFactor);

    /// <summary>이미지 필요 공간 설명.</summary>
    public static string ImageSpaceText(long systemUsedBytes, bool hasPreviousImage, long? freeBytes = null, string systemLetter = "C")
    {
        // Worked numbers: 100 GB used with no earlier image needs 110 GB free. With an earlier
        // image the need is a flat 20 GiB whatever the usage.
        long need = ImageSpaceNeeded(hasPreviousImage, systemUsedBytes);
        // Free space exactly equal to the need is not flagged; only free < need adds the shortage
        // mark.
        return "필요한 공간 — 1번째는 통째로, 2번째부터는 바뀐 부분만 더 저장합니다 (3번 만들어도 3배가 아님).\n"
            + "  계산: n번째 뒤 쓰인 공간 ≈ 1번째 + 2번째 변경분 + … (예: 100GB + 10GB + 10GB = 약 120GB, 3배인 300GB 아님)\n"
            + $"  이 PC: {systemLetter} 사용량 {Diagnostics.Units.FormatSize(systemUsedBytes)} → "
            + (hasPreviousImage ? $"이전 이미지가 있어 이번엔 바뀐 부분만 (여유 {Diagnostics.Units.FormatSize(need)} 필요, 가정값)"
                                : $"첫 이미지라 약 {Diagnostics.Units.FormatSize(systemUsedBytes)} (여유 {Diagnostics.Units.FormatSize(need)} 필요 = 사용량 × {FirstImageFactor})")
            + (freeBytes is { } free ? $" · 백업 드라이브 남은 공간 {Diagnostics.Units.FormatSize(free)}{(free < need ? " → 부족" : "")}" : "")
            + "\n  백업 드라이브가 차면 Windows 가 가장 오래된 이미지부터 지웁니다. 큰 업데이트·설치 뒤에는 변경분이 커집니다.";
    }

    /// <summary>robocopy 종료 코드 해석. robocopy는 성공해도 1~7을 반환하므로 0~7 범위도 성공, 8 이상이면 실패.</summary>
    public static (bool ok, string detail) Robocopy(int code)
    {
        // Checks run from most severe down, so 16 and above gets the fatal text before the
        // 8-and-above test can claim it.
        if (code < 0) return (false, $"robocopy 실행 오류 (코드 {code})");
        if (code >= 16) return (false, $"robocopy 치명적 오류 (코드 {code}: 원본·대상에 접근할 수 없거나 인자 오류)");
        if (code >= 8) return (false, $"일부 파일 복사 실패 (코드 {code}: 사용 중이거나 권한이 없는 파일)");
        // From here the code is 0 to 7 and each bit adds its own note. Code 3 gives the copied
        // note plus the extra-files note, and code 0 gives the no-change text.
        var notes = new List<string>();
        if ((code & 1) != 0) notes.Add("새·바뀐 파일 복사");
        if ((code & 2) != 0) notes.Add("백업에만 남은 파일 있음(지우지 않음)");
        if ((code & 4) != 0) notes.Add("일치하지 않는 파일 있음");
        return (true, notes.Count == 0 ? "복사할 새·바뀐 파일 없음 (첫 백업이면 폴더가 비어 있을 수 있음)" : string.Join(", ", notes));
    }

    /// <summary>마지막으로 한 백업으로부터 정해진 간격이 지났는가. 간격은 <see cref="BackupConfig.IntervalDays"/> 한 곳을 따른다.</summary>
    public static (bool doFiles, bool doImage) Due(BackupConfig cfg, BackupState st, DateTime now)
    {
        // A missing time always counts as due, and exactly the interval elapsed also counts as
        // due.
        bool Old(DateTime? t, int days) => t is null || (now - t.Value).TotalDays >= days;
        // Files and settings share one flag, so either one being stale sets it.
        bool doFiles = Old(st.LastFiles, cfg.IntervalDays) || Old(st.LastSettings, cfg.IntervalDays);
        // 이미지는 자동 이미지가 켜져 있을 때만, 이미지 간격에 맞춰 만든다.
        bool doImage = cfg.AutoImage && Old(st.LastImage, cfg.ImageIntervalDays);
        return (doFiles, doImage);
    }

    /// <summary>백업 안내를 다시 띄우기 전에 24시간 간격을 둔다.</summary>
    public static bool ShouldRemind(DateTime? lastReminder, DateTime now) =>
        lastReminder is null || (now - lastReminder.Value).TotalHours >= 24;

    /// <summary>마커 파일 내용. 영어 ID 한 줄(인식과 확인에 쓴다)과 사람이 보는 줄(한글)로 구성한다.</summary>
    public static string[] MarkerLines(string id, string computer, DateTime now) => new[]
    {
        "Zennerix 백업 드라이브입니다. 이 파일을 지우면 Zennerix가 이 드라이브를 찾지 못합니다.",
        "ID=" + id,
        "PC=" + computer,
        "등록=" + now.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture),
    };

    /// <summary>마커 내용에서 ID를 꺼낸다. 없으면 null.</summary>
    public static string MarkerId(IEnumerable<string> lines)
    {
        foreach (var line in lines)
        {
            // Stripping the byte order mark lets a line that starts with one still match.
            var t = line.Trim().TrimStart('\uFEFF');
            // The first parseable ID line wins, and a malformed GUID is skipped so later lines are
            // tried. The result is the lowercase hyphenated Guid form, so IDs written in another
            // case or with braces compare equal after this call.
            if (t.StartsWith("ID=", StringComparison.Ordinal) && Guid.TryParse(t.AsSpan(3), out var g)) return g.ToString();
        }
        return null!;
    }

    /// <summary>설정 백업 폴더 이름. 날짜가 이름에 들어 있어 정렬만으로 순서가 나온다.</summary>
    public static string SnapshotName(DateTime now) =>
        "설정_" + now.ToString("yyyyMMdd_HHmm", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// 정리 대상(가장 새로운 <paramref name="keep"/>개를 뺀 나머지). <paramref name="names"/>는 같은 루트 폴더 아래 폴더 이름들이다.
    /// </summary>
    public static List<string> SnapshotsToDelete(IEnumerable<string> names, int keep = KeepSnapshots) =>
        names.Where(n => SnapshotRx.IsMatch(n)).OrderByDescending(n => n, StringComparer.Ordinal).Skip(keep).ToList();

    /// <summary>
    /// 가장 새로운 설정 백업 이름. 없으면 null.
    /// </summary>
    public static string LatestSnapshot(IEnumerable<string> names) =>
        names.Where(n => SnapshotRx.IsMatch(n)).OrderByDescending(n => n, StringComparer.Ordinal).FirstOrDefault()!;

    /// <summary>한 곳을 건너뛰는 이유. 건너뛰지 않으면 빈 문자열.</summary>
    public static string SkipReason(string path) =>
        string.IsNullOrWhiteSpace(path) ? "폴더 위치를 찾지 못함" : "";

    /// <summary>경로가 어떤 루트 아래인지(루트 자신 포함)를 본다.</summary>
    public static bool IsUnder(string path, IEnumerable<string> roots)
    {
        foreach (var r in roots)
        {
            // Blank roots are ignored, and a blank path is under nothing.
            if (string.IsNullOrWhiteSpace(r) || string.IsNullOrWhiteSpace(path)) continue;
            // Trailing separators are dropped so "D:\Data\" and "D:\Data" behave alike. The
            // separator appended below keeps "D:\Data2" from counting as under "D:\Data".
            var root = r.TrimEnd('\\', '/');
            if (path.Equals(root, StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(root + "/", StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// 클라우드 폴더를 백업할지 판단한다. 온라인 전용 파일이 제외 표시(O 속성) 없이 있으면 백업이 클라우드에서 내려받게 되므로 건너뛴다.
    /// </summary>
    public static (bool ok, string detail) CloudDecision(IEnumerable<int> attributes)
    {
        int pc = 0, offline = 0, online = 0;
        foreach (var a in attributes)
        {
            // Either recall bit marks the file as an online-only placeholder.
            bool placeholder = (a & (AttrRecallOnDataAccess | AttrRecallOnOpen)) != 0;
            bool excluded = (a & AttrOffline) != 0;
            // A placeholder that also carries the offline bit is counted with the excluded files,
            // not as a download risk.
            if (placeholder && excluded) offline++;            // 온라인 전용 + O 속성 — 건너뜀
            else if (placeholder) online++;                    // 온라인 전용 + O 속성 없음 — 위험
            else if (excluded) offline++;                      // O 속성 — robocopy가 건너뜀
            else pc++;
        }
        // One unmarked placeholder is enough to skip the whole folder. Example: attributes 0,
        // 4096|262144 and 4194304 give pc 1, excluded 1 and online 1, so the folder is skipped. An
        // empty list passes with zero files.
        if (online > 0) return (false, $"건너뜀: 온라인 전용 파일 {online}개가 제외 표시(O 속성) 없이 있어, 백업하면 클라우드에서 내려받게 됨");
        return (true, offline > 0 ? $"PC에 있는 파일 {pc}개, 온라인 전용 {offline}개는 제외" : $"PC에 있는 파일 {pc}개 (온라인 전용 없음)");
    }

    /// <summary>wbadmin 버전 식별자 (MM/dd/yyyy-HH:mm).</summary>
    static readonly System.Text.RegularExpressions.Regex WbVersion = new(@"(\d{2})/(\d{2})/(\d{4})-(\d{2}):(\d{2})", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>진행률 표시 "(nn%)".</summary>
    static readonly System.Text.RegularExpressions.Regex PercentRx = new(@"\((\d{1,3})\s*%\)", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>이미지 폴더 이름 "Backup yyyy-MM-dd HHmmss".</summary>
    static readonly System.Text.RegularExpressions.Regex ImageFolderRx = new("^Backup (\\d{4}-\\d{2}-\\d{2} \\d{6})$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// wbadmin 출력에서 이미지 버전 시각(UTC)을 꺼낸다. 중복은 빼고 오래된 것부터 정렬한다.
    /// </summary>
    public static List<DateTime> WbadminVersions(string output)
    {
        var versions = new List<DateTime>();
        // Null output reads as empty. Matches that are not real dates, such as month 13, fail
        // TryParseExact and are dropped. Times are taken as already UTC, not converted from local
        // time.
        foreach (System.Text.RegularExpressions.Match m in WbVersion.Matches(output ?? ""))
            if (DateTime.TryParseExact(m.Value, "MM/dd/yyyy-HH:mm", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var t))
                versions.Add(DateTime.SpecifyKind(t, DateTimeKind.Utc));
        // A version listed twice appears once.
        return versions.Distinct().OrderBy(t => t).ToList();
    }

    /// <summary>출력의 마지막 진행률(0~100). 없거나 범위를 벗어나면 null.</summary>
    public static int? WbadminProgress(string output)
    {
        var ms = PercentRx.Matches(output ?? "");
        if (ms.Count == 0) return null; // % 표시 없음
        // The last match is used because it is the latest progress printed. The regex allows at
        // most three digits, so the parse cannot overflow, and values like 150 become null below.
        int raw = int.Parse(ms[^1].Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
        return raw is >= 0 and <= 100 ? raw : null;
    }

    /// <summary>이미지 폴더 이름에서 시각(UTC)을 꺼낸다. 형식이 다르면 null.</summary>
    public static DateTime? ImageFolderTime(string name)
    {
        // The pattern is anchored, so a name with any extra prefix or suffix returns null.
        var m = ImageFolderRx.Match(name ?? "");
        return m.Success
            && DateTime.TryParseExact(m.Groups[1].Value, "yyyy-MM-dd HHmmss",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var t)
            ? DateTime.SpecifyKind(t, DateTimeKind.Utc) : null;
    }

    /// <summary>"D", "D:", "D:\" 같은 입력에서 드라이브 문자(대문자)를 꺼낸다. 아니면 null.</summary>
    public static char? DriveLetter(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        // The backslash is trimmed before the colon, so "D:\" becomes "D".
        var ch = s.Trim().TrimEnd('\\').TrimEnd(':');
        // Longer text such as "DE" or a full path gives null, and so do non-ASCII letters.
        if (ch.Length != 1 || !char.IsAsciiLetter(ch[0])) return null;
        return char.ToUpperInvariant(ch[0]);
    }

    /// <summary>마지막 시각과 며칠 전인지를 표시한다.</summary>
    public static string Ago(DateTime? t, DateTime now) =>
        t is null ? "없음"
        : $"{t.Value:yyyy-MM-dd HH:mm} ({Math.Max(0, (int)Math.Floor((now - t.Value).TotalDays))}일 전)";

    /// <summary>robocopy 인자.</summary>
    public static string RobocopyArgs(string src, string dst, string log, bool skipOffline = false) =>
        QuotePath(src) + " " + QuotePath(dst) + " /E /XJ /R:1 /W:1 /FFT /XF desktop.ini /NP /NFL /NDL /MT:8"
        + (skipOffline ? " /XA:O" : "")
        + (log is null ? "" : " /UNILOG+:" + QuotePath(log));   // /UNILOG+: 는 유니코드로 이어서 기록

    /// <summary>경로를 큰따옴표로 감싼다. 끝의 역슬래시가 닫는 따옴표를 이스케이프하지 않도록 지운다.</summary>
    public static string QuotePath(string p)
    {
        // A path containing a double quote is rejected by throwing rather than being quoted.
        if (p.Contains('"')) throw new ArgumentException("경로에 큰따옴표가 있습니다", nameof(p));
        // A trailing backslash would escape the closing quote in Windows argument parsing, so
        // "C:\Data\" becomes "C:\Data".
        var t = p.TrimEnd('\\');
        // "D:" alone would name the drive's current directory rather than its root.
        if (t.EndsWith(':')) t += "\\."; // 드라이브 루트는 "D:\." 로 쓴다.
        return "\"" + t + "\"";
    }

    /// <summary>드라이버 목록(pnputil /enum-drivers 출력)의 지문. 줄을 정리·정렬해 순서와 공백 차이를 무시하고 SHA256 해시로 남긴다.</summary>
    public static string DriverFingerprint(string enumOutput)
    {
        // Trim also removes the carriage return of CRLF lines. Blank lines are dropped but
        // repeated lines are kept, so a duplicate still changes the hash.
        var lines = (enumOutput ?? "").Split('\n').Select(l => System.Text.RegularExpressions.Regex.Replace(l.Trim(), @"\s+", " "))
            .Where(l => l.Length > 0).OrderBy(l => l, StringComparer.Ordinal);
        // The result is 64 uppercase hex characters.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(string.Join("\n", lines))));
    }

    /// <summary>드라이버가 든 설정 백업 중 정리할 것. 개수는 <see cref="KeepDriverCopies"/>를 따른다.</summary>
    public static List<string> DriverCopiesToDelete(IEnumerable<string> snapshotsWithDrivers, int keep = KeepDriverCopies) =>
        SnapshotsToDelete(snapshotsWithDrivers, keep);

    /// <summary>winget export JSON의 패키지 개수. 형식이 다르면 null.</summary>
    public static int? WingetPackageCount(string json)
    {
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            // A missing or non-array Sources gives null, while an empty Sources array gives 0. A
            // source without a Packages array adds nothing.
            if (!doc.RootElement.TryGetProperty("Sources", out var sources) || sources.ValueKind != System.Text.Json.JsonValueKind.Array) return null;
            int n = 0;
            foreach (var s in sources.EnumerateArray())
                if (s.TryGetProperty("Packages", out var pkgs) && pkgs.ValueKind == System.Text.Json.JsonValueKind.Array) n += pkgs.GetArrayLength();
            return n;
        }
        catch (System.Text.Json.JsonException) { return null; }
    }

    /// <summary>pnputil /add-driver 종료 코드 해석.</summary>
    public static (bool ok, string detail) PnputilAdd(int code) => code switch
    {
        0 => (true, "설치 완료"),
        3010 => (true, "설치 완료 (재부팅해야 적용)"),
        259 => (true, "새로 설치할 드라이버 없음 (이미 설치돼 있음)"),
        _ => (false, $"pnputil 종료 코드 {code}"),
    };
}
