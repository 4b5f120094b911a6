/*
 * Turns check results into a fix plan, lets the user pick items from it and stores plans as JSON.
 * FixPlanBuilder maps each warning or danger result to at most one FixKey. New then removes
 * duplicates, orders the fixes by catalog Order and numbers them from 1. ApprovalParser later
 * selects items by those numbers, and PlanStore saves and loads the plan. Manual accepts a fix
 * name in any case but refuses numeric text, which Enum.TryParse would otherwise accept as a
 * value.
 */
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Zennerix.Core.Results;

namespace Zennerix.Core.Planning;

/// <summary>계획서 파일(pending_plan.json, 수정기록_*.json) 읽기·쓰기. 수정 이름은 글자로 저장한다.</summary>
public static class PlanStore
{
    /// <summary>
    /// JsonStringEnumConverter stores enums as their names, not their numbers. Relaxed escaping
    /// keeps Korean text readable in the file.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>파일이 없거나 읽을 수 없으면 null.</summary>
    public static FixPlan? Load(string file)
    {
        try
        {
            // A missing file gives null without reading anything. Read and parse failures are
            // caught just below; any other exception still propagates.
            return File.Exists(file) ? JsonSerializer.Deserialize<FixPlan>(File.ReadAllText(file), Json) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    public static void Save(FixPlan plan, string file)
    {
        var dir = Path.GetDirectoryName(file);
        // A bare file name has no directory part, so no directory is created for it.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.WriteAllText(file, JsonSerializer.Serialize(plan, Json));
    }
}

/// <summary>승인 번호 "1,3" 또는 "A"(전부). 1부터 세며, 비었거나 범위를 벗어난 번호가 있으면 null.</summary>
public static class ApprovalParser
{
    public static IReadOnlyCollection<int>? Parse(string? spec, int count)
    {
        // Null, empty or whitespace-only input gives null, not an empty selection.
        if (string.IsNullOrWhiteSpace(spec)) return null;
        // "A", trimmed and in any case, selects 1 through count. With count 0 this is an empty
        // list.
        if (string.Equals(spec.Trim(), "A", StringComparison.OrdinalIgnoreCase))
            return Enumerable.Range(1, count).ToList();
        var picked = new SortedSet<int>();
        foreach (var part in spec.Split(','))
        {
            // NumberStyles.None rejects signs and other symbols, so "+2" fails, and an empty part
            // such as the one in "1,,3" also fails. A single bad or out-of-range number makes the
            // whole answer null. Valid numbers go into a SortedSet, so "3,1,3" gives [1, 3].
            if (!int.TryParse(part.Trim(), System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var n) || n < 1 || n > count) return null;
            picked.Add(n);
        }
        return picked.ToList();
    }
}

/// <summary>점검 결과에서 수정 계획을 만든다 — 위험·주의 항목마다 맞는 수정 하나, 카탈로그 실행 순서대로.</summary>
public static class FixPlanBuilder
{
    // 점검 항목(영역|항목) → 그 문제를 직접 고치는 수정. 여기 없는 항목은 사람이 확인할 일이다.
    private static readonly Dictionary<string, FixKey> ByCheck = new()
    {
        ["보안|Windows 방화벽"] = FixKey.FirewallOn,
        ["보안|백신 정의 업데이트"] = FixKey.DefenderScan,
        ["보안|마지막 빠른 검사"] = FixKey.DefenderScan,
        ["디스크|정리 가능한 파일"] = FixKey.Cleanup,
        ["디스크|디스크 오류 기록 (30일)"] = FixKey.DiskScan,
        ["시스템|Windows 구성요소"] = FixKey.SystemRepair,
        ["업데이트|업데이트 실패 (30일)"] = FixKey.ResetWU,
        ["업데이트|재부팅 대기"] = FixKey.Restart,
        ["시스템|재부팅 후 경과 시간"] = FixKey.Restart,
        ["네트워크|인터넷 연결"] = FixKey.ResetNetwork,
        ["앱 설정|PC 시계"] = FixKey.TimeSync,
        ["앱 설정|인쇄 대기열"] = FixKey.PrintQueueReset,
        ["앱 설정|프록시"] = FixKey.ProxyReset,
        ["앱 설정|hosts 파일"] = FixKey.HostsRestore,
        ["앱 설정|Office"] = FixKey.OfficeRepair,
        ["장치|오류 장치"] = FixKey.DeviceRestart,
        ["장치|3년 이상 된 드라이버"] = FixKey.DriverUpdate,
        ["오류|반복 실패 서비스 (7일)"] = FixKey.ServiceRepair,
        ["복원|마지막 복원 지점"] = FixKey.RestorePoint,
    };

    /// <summary>한 점검 결과를 고치는 수정. 시스템 드라이브 용량 부족은 빠른 정리. 없으면 null.</summary>
    public static FixKey? MapToFix(CheckResult result, string? systemLetter)
    {
        // The exact "area|item" key is checked first. Only results missing from the table fall
        // through to the drive rule below.
        if (ByCheck.TryGetValue(result.Key, out var k)) return k;
        // The drive-space rule matches only when the item is exactly systemLetter + " 드라이브 용량". A
        // null or empty letter never matches.
        if (result.Area == "디스크" && systemLetter is { Length: > 0 } && result.Item == systemLetter + " 드라이브 용량")
            return FixKey.Cleanup;
        return null;
    }

    public static FixPlan Build(ResultSet results, string systemLetter, DateTime now, string version)
    {
        // Only results whose status counts as an issue and which map to some fix are kept, in
        // Sorted() order.
        var issues = results.Sorted().Where(r => StatusText.IsIssue(r.Status))
            .Select(r => (Result: r, Fix: MapToFix(r, systemLetter))).Where(x => x.Fix is not null).ToList();
        // Several checks can map to the same fix; for example, both Defender checks map to
        // DefenderScan. New keeps one item for it, and the loop below joins every triggering check
        // into its Reason with " / ".
        var plan = New(issues.Select(x => x.Fix!.Value), now, version);
        // 이유 = 그 수정을 부른 점검 항목들 (계획 보기·승인 창에 나온다).
        foreach (var item in plan.Items)
            item.Reason = string.Join(" / ", issues.Where(x => x.Fix == item.Key)
                .Select(x => $"[{StatusText.Korean(x.Result.Status)}] {x.Result.Item}: {x.Result.Value}"));
        // The plan stores the result set's score.
        plan.Score = results.Score;
        return plan;
    }

    /// <summary>이름으로 고른 수정 하나짜리 계획 (대소문자 무시). 모르는 이름이면 null.</summary>
    public static FixPlan? Manual(string fixName, DateTime now, string version)
        => Enum.TryParse<FixKey>(fixName.Trim(), true, out var k) && !int.TryParse(fixName.Trim(), out _) && FixCatalog.All.ContainsKey(k)
            ? New([k], now, version) : null;

    private static FixPlan New(IEnumerable<FixKey> keys, DateTime now, string version)
    {
        // Created is a text stamp in the invariant culture, without seconds.
        var plan = new FixPlan { Created = now.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture), Version = version };
        // Items are numbered in catalog order after duplicates are removed, so No always runs
        // 1..n. These are the numbers ApprovalParser accepts.
        foreach (var info in keys.Distinct().Select(k => FixCatalog.All[k]).OrderBy(i => i.Order))
            plan.Items.Add(new FixPlanItem
            {
                No = plan.Items.Count + 1, Key = info.Key, Title = info.Title, Risk = info.Risk,
                Minutes = info.Minutes, Reboot = info.Reboot, Change = info.Change,
            });
        return plan;
    }
}
