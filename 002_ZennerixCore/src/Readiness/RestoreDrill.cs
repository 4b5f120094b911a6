using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Zennerix.Core.Readiness;

// 복원 검증 훈련 — 순수 로직(화면 IO 없음).
public static class RestoreDrill
{
    // 표본: 20개, 파일 64MB 이하, 합계 512MB 이하.
    public const int Samples = 20;
    public const long MaxFileBytes = 64L * 1024 * 1024;
    public const long MaxTotalBytes = 512L * 1024 * 1024;
    public const int IntervalDays = 30;
    public const int KeepHistory = 24;      // 최근 기록만 보관

    // 최근 변경 파일 상위 1/4 + 나머지는 시드 고정 난수 순서(seed 고정 = 테스트 안정).
    // 큰 파일·많은 양은 건너뜀(안 읽음). 같은 원본은 반복해서 잡지 않음.
    public static List<DrillFile> Pick(IReadOnlyList<DrillFile> all, int seed, int n = Samples,
                                       long maxFile = MaxFileBytes, long maxTotal = MaxTotalBytes)
    {
        // Zero-byte files and files over maxFile never enter the pool. Sorting by Rel first makes
        // the shuffled order depend only on the seed, not on the order of the input list.
        var pool = all.Where(f => f.Size > 0 && f.Size <= maxFile).OrderBy(f => f.Rel, System.StringComparer.OrdinalIgnoreCase).ToList();
        var chosen = new List<DrillFile>();
        var seen = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        long total = 0;
        void take(DrillFile f)
        {
            // A file is skipped once n are chosen, when it would push the total past maxTotal, or
            // when its Rel was already taken (case-insensitive). Skipping one large file still
            // lets smaller later files fit.
            if (chosen.Count >= n || total + f.Size > maxTotal || !seen.Add(f.Rel))
                return;
            chosen.Add(f);
            total += f.Size;
        }
        // The newest quarter goes first: with n = 20 that is the 5 most recent files. Max(1, …)
        // keeps one recent file even when n < 4.
        foreach (var f in pool.OrderByDescending(f => f.ModifiedUtc).Take(System.Math.Max(1, n / 4)))
            take(f);
        var rnd = new System.Random(seed);
        // 시드 있는 Random이 섞습니다.
        foreach (var f in pool.OrderBy(f => rnd.Next()))
        {
            if (chosen.Count >= n) break;
            take(f);
        }
        return chosen;
    }

    // 원본을 쓰는 중이면 비교가 틀림 — 같은 버전으로 볼 수 있는지(크기·수정시각).
    // 원본 수정시각이 마지막 백업보다 새롭으면 다른 버전으로 봅니다.
    public static bool SameVersion(long origSize, System.DateTime origUtc,
                                   long bakSize, System.DateTime bakUtc, System.DateTime? lastBackupUtc = null)
    {
        if (origSize != bakSize) return false;
        // Times within 2 seconds count as equal, allowing for small timestamp rounding between
        // original and copy.
        if (System.Math.Abs((origUtc - bakUtc).TotalSeconds) <= 2.0) return true;
        // Otherwise equal size counts only when the original was unchanged since the last backup.
        // Without lastBackupUtc the answer is false.
        return lastBackupUtc is not null && origUtc <= lastBackupUtc.Value;   // 백업 이후 변경 없음 → 같은 버전
    }

    // 정상 비교 — 일치 N/20을 이 숫자로 냅니다(해시별로 판정해 만든 값).
    //   백업 해시 없음 = 읽기실패 / 원본 해시 없음 = 읽기확인 / 같으면 일치 / 다르면 불일치
    public static DrillOutcome Judge(string? backupHash, string? originalHash) =>
        backupHash is null ? DrillOutcome.읽기실패 :
        originalHash is null ? DrillOutcome.읽기확인 :
        string.Equals(backupHash, originalHash, System.StringComparison.OrdinalIgnoreCase) ? DrillOutcome.일치 : DrillOutcome.불일치;

    // 30일 지남(또는 한 번도 안 함).
    public static bool Due(System.DateTime? lastUtc, System.DateTime nowUtc, int days = IntervalDays)
        => lastUtc is null || (nowUtc - lastUtc.Value).TotalDays >= days;

    // 사람이 읽는 기준 설명(보고서·화면용).
    public static string Basis(DrillResult r)
    {
        if (r.Error.Length > 0) return "검증 못 함: " + r.Error;
        // The ratio counts only matched plus mismatched items; read-only and read-failure items
        // are excluded. For example, 18 matched and 1 mismatched gives 18 ÷ 19 = 94.7%.
        int total = r.Matched + System.Linq.Enumerable.Count(r.Items, i => i.Outcome == DrillOutcome.불일치);
        var ratio = total == 0 ? "비교 대상 없음" : $"일치율 = {r.Matched} ÷ {total} = {(100.0 * r.Matched / total):0.#}%";
        return $"표본 {r.Items.Count}개 ({Units(r.Bytes)}) · {ratio} · 읽기만 확인 {r.ReadOnly}개 · 문제 {r.Bad}개";
    }

    public static string Summary(DrillResult r) =>
        (r.Passed ? "통과" : "실패") + " — " + Basis(r);

    private static string Units(long b)
    {
        // For example, 3,145,728 bytes shows as "3.0MB"; anything under 1MB shows as whole KB.
        if (b >= 1024L * 1024 * 1024) return $"{b / 1073741824.0:0.0}GB";
        if (b >= 1024 * 1024) return $"{b / 1048576.0:0.0}MB";
        return $"{b / 1024.0:0}KB";
    }

    // 기록 파일 — 최근 KeepHistory개만 보관.
    public static List<DrillResult> Load(string file)
    {
        try
        {
            // A missing, locked or malformed history file yields an empty list, so the next Append
            // starts a fresh history over it.
            return File.Exists(file) ? System.Text.Json.JsonSerializer.Deserialize<List<DrillResult>>(File.ReadAllText(file), Json) ?? new() : new();
        }
        catch (System.Exception ex) when (ex is IOException or System.Text.Json.JsonException or UnauthorizedAccessException) { return new(); }
    }

    public static void Append(string file, DrillResult r)
    {
        var all = Load(file);
        all.Add(r);
        // Results are appended in order, so index 0 is the oldest; trimming from the front keeps
        // the latest 24.
        if (all.Count > KeepHistory) all.RemoveRange(0, all.Count - KeepHistory);
        File.WriteAllText(file, System.Text.Json.JsonSerializer.Serialize(all, Json), new System.Text.UTF8Encoding(false));
    }

    /// <summary>
    /// LastPassed skips failed runs, so it can return an older entry than Last, or null if none
    /// passed.
    /// </summary>
    public static DrillResult? Last(string file) => Load(file).LastOrDefault();
    public static DrillResult? LastPassed(string file) => Load(file).LastOrDefault(x => x.Passed);
    /// <summary>
    /// Outcomes are stored by member name, so renaming a DrillOutcome member makes older history
    /// fail to parse, and Load then returns an empty list. Relaxed escaping keeps Korean text
    /// readable in the file.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json = new()
    { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
      Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() } };
    public const string HistoryName = "복원검증.json";
}
