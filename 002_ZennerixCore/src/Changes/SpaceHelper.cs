namespace Zennerix.Core.Changes;

/// <summary>디스크 사용·정리 도우미. 어떤 파일을 옮길지 *분류*만 하고, 실제 이동은 Agent 할일이 한다.</summary>
public sealed record DriveSpace(char Letter, bool Fixed, bool System, long FreeBytes);

public static class SpaceHelper
{
    /// <summary>이 크기(500MB) 이상인 파일만 큰 파일 후보.</summary>
    public const long BigFileBytes = 500L * 1024 * 1024;

    /// <summary>이 일수 이상 손 안 댄 파일은 '오래된 큰 파일'.</summary>
    public const int OldDays = 30;

    /// <summary>이동해서 비워야 하는(=목적지 여유가 이보다 넉넉해야 하는) 공간. 1GB.</summary>
    public const long MarginBytes = 1024L * 1024 * 1024;

    public const string MoveRootName = "Zennerix_옮긴파일";

    /// <summary>다시 시작 예약의 최소 지연(5분).</summary>
    public const int MinDelaySec = 300;

    /// <summary>다시 시작 예약의 최대 지연(24시간).</summary>
    public const int MaxDelaySec = 86400;

    public static readonly IReadOnlyList<string> CacheDirs =
        ["Cache\\Cache_Data", "Code Cache", "GPUCache"];

    public static readonly IReadOnlyList<(string Name, string Rel, string Proc)> Browsers =
    [
        ("Chrome", "AppData\\Local\\Google\\Chrome\\User Data", "chrome"),
        ("Edge", "AppData\\Local\\Microsoft\\Edge\\User Data", "msedge"),
        ("Whale", "AppData\\Local\\Naver\\Naver Whale\\User Data", "whale"),
    ];

    private static readonly string[] KeepExt =
        [".ost", ".pst", ".vhd", ".vhdx", ".vmdk", ".vdi", ".avhdx", ".db", ".sqlite", ".lnk"];

    /// <summary>큰 파일을 '옮긴다/물어본다/건드리지 않는다'로 나눈다. 크기 순 번호를 붙인다 — 목록↔할일↔보고가 같은 번호.</summary>
    public static List<BigFileCandidate> ClassifyBigFiles(
        IEnumerable<BigFile> files, DateTime nowUtc,
        long minBytes = BigFileBytes, int oldDays = OldDays)
    {
        var cls = new List<BigFileCandidate>();
        // Files under minBytes are dropped, and a path listed twice, compared case-insensitively,
        // keeps only its first entry.
        foreach (var f in files.Where(f => f.Bytes >= minBytes)
                               .GroupBy(f => f.Path, StringComparer.OrdinalIgnoreCase).Select(g => g.First()))
        {
            var ext = Path.GetExtension(f.Path).ToLowerInvariant();
            // A future write time counts as 0 days, and partial days are cut off, so 29.9 days is
            // 29 and stays below a 30-day limit.
            var days = (int)Math.Max(0, (nowUtc - f.LastWriteUtc).TotalDays);
            var desc = $"{f.Folder} · {Size(f.Bytes)} · {days}일 전 수정";
            // The keep extensions win over age, so an old .pst is still kept.
            if (KeepExt.Contains(ext)) cls.Add(new(0, f, MoveAdvice.Keep, desc + " — 프로그램이 쓰는 데이터 파일 (옮기지 않음)"));
            else if (days >= oldDays) cls.Add(new(0, f, MoveAdvice.Move, desc + " — 오래된 큰 파일"));
            else cls.Add(new(0, f, MoveAdvice.Ask, desc + " — 최근 파일 (필요하면 고르세요)"));
        }
        // Numbers start at 1 after sorting by advice, then by size descending, so the list, task
        // and report share one numbering.
        return cls.OrderBy(c => c.Advice).ThenByDescending(c => c.File.Bytes)
                  .Select((c, i) => c with { No = i + 1 }).ToList();
    }

    /// <summary>옮길 공간에 가장 여유 있는 '시스템이 아닌 고정 드라이브' 1개. 없으면 null.</summary>
    public static char? PickTarget(IEnumerable<DriveSpace> drives, long needBytes) =>
        drives.Where(d => d.Fixed && !d.System && d.FreeBytes >= needBytes + MarginBytes)
              .OrderByDescending(d => d.FreeBytes).Select(d => (char?)char.ToUpperInvariant(d.Letter)).FirstOrDefault();

    /// <summary>목적지 경로. 같은 이름이 이미 있으면 (2),(3)… 덧 — 덮어쓰지 않는다.</summary>
    public static string DestPath(char letter, string folder, string fileName, Func<string, bool> exists)
    {
        var dir = $@"{char.ToUpperInvariant(letter)}:\{MoveRootName}\{Safe(folder)}";
        var stem = Path.GetFileNameWithoutExtension(fileName);
        var ext = Path.GetExtension(fileName);
        var dest = dir + "\\" + fileName;
        // Names (2) through (999) are tried in turn, so report.pdf becomes report (2).pdf when
        // that name is taken.
        for (int i = 2; exists(dest) && i < 1000; i++) dest = $@"{dir}\{stem} ({i}){ext}";
        return dest;
    }

    private static string Safe(string s)
    {
        // Separators and colons are replaced as well, so the folder stays a single path segment
        // under the move root.
        var bad = Path.GetInvalidFileNameChars().Concat(new[] { '\\', '/', ':' }).ToHashSet();
        var r = new string(s.Select(ch => bad.Contains(ch) ? '_' : ch).ToArray()).Trim();
        // A folder name that is empty or only spaces becomes "기타".
        return r.Length == 0 ? "기타" : r;
    }

    /// <summary>브라우저 프로필 폴더 이름인지 — "Default" 또는 "Profile N".</summary>
    public static bool IsProfileDir(string name)
        => name == "Default"
           || (name.StartsWith("Profile ", StringComparison.Ordinal) && int.TryParse(name[8..], out _));

    /// <summary>다시 시작 시각 표현 → 예약 로컬 시각. +N분 / H:mm(오늘, 지났으면 내일). 범위(5분~24시간) 밖이면 null.</summary>
    public static DateTime? ParseRestart(string spec, DateTime nowLocal)
    {
        spec = spec.Trim();
        DateTime at;
        if (spec.StartsWith('+') && int.TryParse(spec[1..], System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out int min)) at = nowLocal.AddMinutes(min);
        else if (TimeSpan.TryParseExact(spec, @"h\:mm", System.Globalization.CultureInfo.InvariantCulture, out var t))
        {
            at = nowLocal.Date + t;
            // A time equal to now also moves to tomorrow.
            if (at <= nowLocal) at = at.AddDays(1);
        }
        else return null;
        var sec = (at - nowLocal).TotalSeconds;
        // One second under five minutes is tolerated, so a target 299.5 s away passes while 298 s
        // returns null. A negative +N is rejected here.
        if (sec < MinDelaySec - 1 || sec > MaxDelaySec) return null;
        return new DateTime(at.Year, at.Month, at.Day, at.Hour, at.Minute, 0, at.Kind); // 초 단위 내림 — 예약 시간이 흘러가지 않도록
    }

    /// <summary>사용자가 고를 다시 시작 시각 보기(라벨 → plan 인수값). 범위 밖인 것은 뺀다.</summary>
    public static List<(string Label, string Arg)> RestartChoices(DateTime nowLocal)
    {
        var list = new List<(string Label, string Arg)> { ("10분 뒤", "+10") };
        foreach (var (label, arg) in new[] { ("점심 12:30", "12:30"), ("퇴근 18:30", "18:30"), ("밤 22:00", "22:00"), ("내일 아침 7:00", "7:00") })
        {
            var at = ParseRestart(arg, nowLocal);
            if (at is { } a) list.Add(($"{label} ({(a.Date == nowLocal.Date ? "오늘" : "내일")} {a:HH:mm})", arg));
        }
        // When two choices share an argument, the first one listed is kept.
        return list.GroupBy(x => x.Arg).Select(g => g.First()).ToList();
    }

    /// <summary>예약 시각까지 남은 초 — 지났으면 0(지난 시각을 지정해도 안전하게 돈다).</summary>
    public static int DelaySeconds(DateTime atLocal, DateTime nowLocal)
        => (int)Math.Ceiling(Math.Max(0, (atLocal - nowLocal).TotalSeconds));

    /// <summary>
    /// MarginBytes (1 GiB) is also the unit switch, so 300 MiB prints "300MB" and 1.5 GiB prints
    /// "1.5GB".
    /// </summary>
    public static string Size(long b) => b < MarginBytes
        ? string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{b / 1048576.0:0}MB")
        : string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{b / (double)MarginBytes:0.0}GB");
}
