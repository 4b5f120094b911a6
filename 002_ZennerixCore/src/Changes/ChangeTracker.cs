using System.Globalization;
using System.Text.RegularExpressions;

namespace Zennerix.Core.Changes;

/// <summary>
/// 기준점과 현재 상태를 비교한다. 네트워크도, 설정 변경도 없다.
///
/// 해석은 한쪽으로만 한다. "원래 허용" 목록을 두지 않는다. 내용이 기준점과 다르면 항목으로 낸다.
/// 맞는 쪽은 "이게 사용자가 의도한 변경이었나"다 — 기본값은 "확인할 때까지 열림"이지
/// "괜찮은 변경"이 아니다.
/// </summary>
public static class ChangeTracker
{
    /// <summary>보관할 기준점 수.</summary>
    public const int KeepBaselines = 3;

    /// <summary>해결된 항목을 정리할 기간(일).</summary>
    public const int KeepDays = 90;

    /// <summary>항목 파일의 최대 개수.</summary>
    public const int MaxChanges = 1000;

    /// <summary>점검 결과. 기준점을 새로 만들었는지와 이번에 생긴 항목을 함께 돌려준다.</summary>
    public sealed record ScanResult(bool FirstBaseline, List<ConfigChange> New, int Open);

    /// <summary>기준점과 현재 상태를 비교해 항목 파일을 갱신한다.</summary>
    public static ScanResult Scan(ChangeFile f, ConfigState current, DateTime now, IReadOnlyList<ChangeEvent>? events = null)
    {
        f.LastScan = now;
        var baseline = f.Baseline;
        if (baseline == null)
        {
            // 첫 점검 — 비교할 기준이 없으니 지금 상태를 기준점으로 삼는다. 여기서는 아무것도 내지 않는다.
            current.Label = current.Label.Length > 0 ? current.Label : "처음 기록";
            // The first scan yields no items, though LastScan is still updated.
            AddBaseline(f, current);
            return new ScanResult(true, new List<ConfigChange>(), 0);
        }

        var diffs = Diff(baseline, current, now);

        // With no events, only install dates can set At.
        AttachTimes(diffs, baseline, events ?? Array.Empty<ChangeEvent>());
        // ToDictionary throws if stored items share an Id, so each Id must appear only once in
        // f.Changes.
        var old = f.Changes.ToDictionary(c => c.Id);
        var news = new List<ConfigChange>();

        foreach (var d in diffs)
        {
            if (old.TryGetValue(d.Id, out var prev))
            {
                // 원래대로 돌아갔던 것이 다시 생기면 다시 연다.
                if (prev.State == "원래대로")
                {
                    prev.State = "열림";
                    prev.Result = "";
                }
                else if (prev.State == "되돌림")
                {
                    // 되돌린 지 하루가 지나도 다시 보이면 다시 연다.
                    if ((prev.ResultAt ?? now) < now.AddDays(-1))
                    {
                        prev.State = "열림";
                        prev.Result = "되돌린 뒤 다시 나타남";
                        prev.ResultAt = now;
                    }
                }
                // 발생 시각이 비어 있으면 이번 비교에서 찾은 값으로 채운다.
                if (prev.At == null)
                {
                    // An existing time is never overwritten. Only an empty one is filled.
                    if (d.At != null) { prev.At = d.At; prev.AtSource = d.AtSource; }
                }
            }
            else
            {
                f.Changes.Add(d);
                news.Add(d);
            }
        }

        // 닫힘 — 기준점을 만든 뒤에 생겼고, 이번 비교에서는 사라진 항목은 "원래대로"다.
        var diffIds = diffs.Select(c => c.Id).ToHashSet();
        // Only items detected at or after the current baseline's Taken close here. Older open
        // items stay open even when the difference is gone.
        foreach (var c in f.Changes.Where(c => c.IsOpen && c.DetectedAt >= baseline.Taken && !diffIds.Contains(c.Id)))
        {
            c.State = "원래대로";
            c.Result = "다시 비교해 보니 기준점과 같음";
            c.ResultAt = now;
        }

        // Age pruning spares open items, but the MaxChanges cap keeps the newest items by
        // DetectedAt whatever their state.
        Prune(f, now);
        // Safer items stay open but are not counted.
        return new ScanResult(false, news, f.Changes.Count(c => c.IsOpen && !c.Safer));
    }

    // ── 승인 ───
    /// <summary>지금 상태를 새 기준으로 삼는다. 열린 항목은 모두 승인 처리된다.</summary>
    public static int Accept(ChangeFile f, ConfigState current, DateTime now, string label)
    {
        current.Label = label;
        // From here on, only items detected after this moment can close automatically in Scan.
        current.Taken = now;
        AddBaseline(f, current);
        var n = 0;
        foreach (var c in f.Changes.Where(c => c.IsOpen))
        {
            c.State = "승인됨";
            c.Result = "새 기준으로 승인 (" + label + ")";
            c.ResultAt = now;
            n++;
        }
        return n;
    }

    /// <summary>목록에서 하나를 골라 승인한다. 기준점은 그대로 둔다 — "이 변경만은 새 기준으로 한다."</summary>
    public static bool AcceptOne(ChangeFile f, string id, DateTime now)
    {
        var c = f.Changes.FirstOrDefault(x => x.Id == id);
        if (c == null || !c.IsOpen) return false;
        // The baseline keeps the old value, so this difference comes back on every scan with the
        // same Id. It matches this approved item and is neither re-added nor reopened. A different
        // new value gives a new Id and a new item.
        c.State = "승인됨"; c.Result = "사용자가 의도한 변경으로 승인"; c.ResultAt = now;
        return true;
    }

    // ── 기준점 ───
    /// <summary>기준점을 추가하고 오래된 것은 추린다.</summary>
    private static void AddBaseline(ChangeFile f, ConfigState s)
    {
        f.Baselines.Add(s);
        // Keeps the newest KeepBaselines by Taken, stored oldest first.
        f.Baselines = f.Baselines.OrderByDescending(x => x.Taken).Take(KeepBaselines).OrderBy(x => x.Taken).ToList();
    }

    // ── 정리 ───
    /// <summary>항목 수와 기간을 제한해 파일 크기가 점검 횟수에 비례해 커지지 않도록 한다.
    /// 열린 항목은 해결하기 전에 사라지면 안 되므로 기간으로는 닫힌 항목만 정리한다.</summary>
    private static void Prune(ChangeFile f, DateTime now) =>
        f.Changes = f.Changes.Where(c => c.IsOpen || (c.ResultAt ?? c.DetectedAt) >= now.AddDays(-KeepDays))
                              .OrderByDescending(c => c.DetectedAt).Take(MaxChanges).OrderBy(c => c.DetectedAt).ToList();

    // ── ID 생성 ───
    /// <summary>ID는 종류·대상·바뀐 값에서 만든다. 같은 변경은 점검마다 같은 항목이 된다.</summary>
    private static ConfigChange Make(ChangeKind kind, string target, string title, string before, string after, DateTime now, bool safer = false) =>
        new()
        {
            Id = Short(kind) + "-" + ConfigState.Hash(kind + "\n" + target + "\n" + after)[..12],
            Kind = kind, Target = target, Title = title, Before = before, After = after,
            DetectedAt = now, Safer = safer, AtSource = "발견 시각 (실제 변경은 그 전)",
        };

    /// <summary>
    /// These codes prefix every item Id, and stored items are matched by Id on each scan. Changing
    /// a code makes existing differences look new and leaves the stored items unmatched.
    /// </summary>
    private static string Short(ChangeKind k) => k switch
    {
        ChangeKind.ProgramAdded => "pa", ChangeKind.ProgramRemoved => "pr", ChangeKind.ProgramUpdated => "pu",
        ChangeKind.UpdateInstalled => "ui", ChangeKind.UpdateRemoved => "ur",
        ChangeKind.DriverChanged => "dc", ChangeKind.DriverAdded => "da",
        ChangeKind.ServiceStartChanged => "ss", ChangeKind.ServiceAdded => "sa",
        ChangeKind.StartupAdded => "st", ChangeKind.StartupEnabled => "se",
        ChangeKind.TaskAdded => "ta", ChangeKind.TaskEnabled => "te",
        ChangeKind.SettingChanged => "cfg", ChangeKind.ExclusionAdded => "ex",
        _ => "x",
    };

    // ── 비교 ───
    /// <summary>기준점과 현재 상태를 비교해 항목 목록을 만든다.</summary>
    public static List<ConfigChange> Diff(ConfigState b, ConfigState current, DateTime t)
    {
        // 둘 중 하나라도 못 읽은 목록은 비교하지 않는다.
        // 한쪽만 비우면 모든 항목이 "사라짐/생김"으로 나온다.
        bool Skip(string part) => b.Missing.Contains(part) || current.Missing.Contains(part);
        var changes = new List<ConfigChange>();

        if (!Skip("programs"))
        {
            // Names compare ignoring case, and for a repeated name the first entry wins.
            var before = b.Programs.GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            var after = current.Programs.GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            foreach (var (name, p) in after)
            {
                if (!before.TryGetValue(name, out var old))
                {
                    changes.Add(Dated(Make(ChangeKind.ProgramAdded, name, name, "", Ver(p), t), p.InstallDate, b.Taken));
                }
                else if (!string.Equals(old.Version, p.Version, StringComparison.OrdinalIgnoreCase))
                {
                    changes.Add(Dated(Make(ChangeKind.ProgramUpdated, name, name, Ver(old), Ver(p), t), p.InstallDate, b.Taken));
                }
            }
            foreach (var (name, p) in before.Where(x => !after.ContainsKey(x.Key)))
                changes.Add(Make(ChangeKind.ProgramRemoved, name, name, Ver(p), "", t));
        }

        if (!Skip("updates"))
        {
            // 버전은 패키지 이름이 대신하므로 비우고, 설치일을 시각으로 둔다.
            var priorKb = b.Updates.Select(u => u.Kb).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var afterKb = current.Updates.Select(u => u.Kb).ToHashSet(StringComparer.OrdinalIgnoreCase);

            foreach (var u in current.Updates.Where(u => !priorKb.Contains(u.Kb)).DistinctBy(u => u.Kb, StringComparer.OrdinalIgnoreCase))
            {
                // The install date is the after value and so part of the Id. The same KB read with
                // a different date becomes a separate item.
                var c = Make(ChangeKind.UpdateInstalled, u.Kb, u.Kb + (u.Title.Length > 0 ? " " + u.Title : ""), "", u.InstalledOn?.ToString("yyyy-MM-dd") ?? "설치됨", t);
                // Example: a baseline taken at 15:00 puts the limit at 15:00 the day before. That
                // day's midnight fails the check, so only the baseline day and later are used.
                if (u.InstalledOn is { } d && LocalDay(d) >= b.Taken.AddDays(-1))
                {
                    c.At = LocalDay(d); c.AtSource = "업데이트 설치일 (날짜만, 시각 모름)";
                }
                changes.Add(c);
            }
            foreach (var u in b.Updates.Where(u => !afterKb.Contains(u.Kb)).DistinctBy(u => u.Kb, StringComparer.OrdinalIgnoreCase))
                changes.Add(Make(ChangeKind.UpdateRemoved, u.Kb, u.Kb, "설치됨", "", t));
        }

        if (!Skip("drivers"))
        {
            // Only added or changed drivers are reported. A driver missing from the current list
            // produces nothing.
            var before = b.Drivers.GroupBy(d => d.InstanceId, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            foreach (var d in current.Drivers.DistinctBy(d => d.InstanceId, StringComparer.OrdinalIgnoreCase))
            {
                if (!before.TryGetValue(d.InstanceId, out var old))
                {
                    changes.Add(Make(ChangeKind.DriverAdded, d.InstanceId, d.Device, "", Drv(d), t));
                }
                else if (!string.Equals(old.Version, d.Version, StringComparison.OrdinalIgnoreCase) ||
                         !string.Equals(old.Inf, d.Inf, StringComparison.OrdinalIgnoreCase))
                {
                    changes.Add(Make(ChangeKind.DriverChanged, d.InstanceId, d.Device, Drv(old), Drv(d), t));
                }
            }
        }

        if (!Skip("services"))
        {
            // Baseline service names must be unique ignoring case, or ToDictionary throws. The
            // same holds for startup Ids and task paths below.
            var before = b.Services.ToDictionary(s => s.Name, StringComparer.OrdinalIgnoreCase);
            // Current names ending in "_" plus 4 to 8 hex digits, such as "Svc_1a2b", are skipped.
            foreach (var s in current.Services.Where(s => !PerUserService.IsMatch(s.Name)).DistinctBy(s => s.Name, StringComparer.OrdinalIgnoreCase))
            {
                if (!before.TryGetValue(s.Name, out var old))
                {
                    // With no services in the baseline every current service would count as added,
                    // so nothing is reported then.
                    if (b.Services.Count > 0)
                        changes.Add(Make(ChangeKind.ServiceAdded, s.Name, Display(s), "", Mode(s.StartMode) + " · " + s.Path, t));
                }
                else if (!string.Equals(old.StartMode, s.StartMode, StringComparison.OrdinalIgnoreCase))
                {
                    // 실행 상태를 자동으로 바꾸는 것이 아니라, 바뀐 사실만 남긴다.
                    changes.Add(Make(ChangeKind.ServiceStartChanged, s.Name, Display(s), Mode(old.StartMode), Mode(s.StartMode), t));
                }
            }
        }

        if (!Skip("startup"))
        {
            var before = b.Startup.ToDictionary(s => s.Id, StringComparer.OrdinalIgnoreCase);
            foreach (var s in current.Startup.DistinctBy(s => s.Id, StringComparer.OrdinalIgnoreCase))
            {
                if (!before.TryGetValue(s.Id, out var old))
                {
                    // New entries that are disabled are ignored, and turning an entry off is not
                    // reported.
                    if (s.Enabled) changes.Add(Make(ChangeKind.StartupAdded, s.Id, s.Name, "", s.Command, t));
                }
                else if (!old.Enabled && s.Enabled)
                {
                    // 꺼져 있던 항목을 다시 켠 경우.
                    changes.Add(Make(ChangeKind.StartupEnabled, s.Id, s.Name, "사용 안 함", "사용", t));
                }
            }
        }

        if (!Skip("tasks"))
        {
            var before = b.Tasks.ToDictionary(x => x.Path, StringComparer.OrdinalIgnoreCase);
            foreach (var task in current.Tasks.DistinctBy(x => x.Path, StringComparer.OrdinalIgnoreCase))
            {
                if (!before.TryGetValue(task.Path, out var old))
                {
                    if (task.Enabled) changes.Add(Make(ChangeKind.TaskAdded, task.Path, task.Path, "", task.Command, t));
                }
                else if (!old.Enabled && task.Enabled)
                {
                    changes.Add(Make(ChangeKind.TaskEnabled, task.Path, task.Path, "사용 안 함", "사용", t));
                }
            }
        }

        if (!Skip("settings"))
        {
            foreach (var (id, v) in current.Settings)
            {
                if (!b.Settings.TryGetValue(id, out var prior))
                {
                    // Settings absent from the baseline are reported only for the proxy and DNS
                    // groups, and only when the value is neither empty nor "0". Settings gone from
                    // the current state are never reported.
                    if (SettingWatch.Group(id) is not ("proxy" or "dns")) continue;
                    // 이미 들어 있던 프록시·DNS가 처음 발견됐다.
                    if (v.Length > 0 && v != "0")
                        changes.Add(Make(ChangeKind.SettingChanged, id, SettingWatch.Title(id, current.SettingNames), "", v, t));
                }
                else if (!string.Equals(prior, v, StringComparison.Ordinal))
                {
                    // For hosts both sides are fixed text, with a short hash of the current content
                    // after the new text, so each distinct hosts content gets its own Id. Other values
                    // compare case-sensitively.
                    var title = SettingWatch.Title(id, current.SettingNames);
                    changes.Add(Make(ChangeKind.SettingChanged, id, title,
                        id == "hosts" ? "기준점 내용" : prior,
                        id == "hosts" ? "내용 바뀜 (" + ConfigState.Hash(v)[..12] + ")" : v, t, safer: SettingWatch.Safer(id, prior, v)));
                }
            }
        }

        if (!Skip("defender"))
        {
            // Only added exclusions are reported.
            var before = b.DefenderExclusions.ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var x in current.DefenderExclusions.Where(x => !before.Contains(x)).Distinct(StringComparer.OrdinalIgnoreCase))
                changes.Add(Make(ChangeKind.ExclusionAdded, x, x, "", "검사 제외", t));
        }

        return changes;
    }

    /// <summary>설치일은 날짜만 있다. 기준점 전날 이후의 설치일이면 그 날짜를 발생 시각으로 쓰고,
    /// 날짜만이라는 것을 출처로 남긴다.</summary>
    private static ConfigChange Dated(ConfigChange c, string installDate, DateTime baseline)
    {
        // An empty or non-yyyyMMdd date leaves At unset and keeps the detection-time source set by
        // Make.
        if (DateTime.TryParseExact(installDate, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            && LocalDay(d) >= baseline.AddDays(-1))
        {
            c.At = LocalDay(d); c.AtSource = "설치일 (날짜만, 시각 모름)";
        }
        return c;
    }

    // ── 출력 묶음 ───
    /// <summary>날짜만 있는 값을 로컬 자정으로 보고 UTC로 바꾼다. 이미 UTC인 값은 그대로 둔다.</summary>
    public static DateTime LocalDay(DateTime d) => d.Kind == DateTimeKind.Utc ? d : DateTime.SpecifyKind(d.Date, DateTimeKind.Local).ToUniversalTime();

    // ── 표준 형식 ───
    private static string Ver(ProgramEntry p) => p.Version.Length > 0 ? p.Version : "(버전 없음)";
    private static string Drv(DriverEntry d) => $"{d.Version}{(d.Date is { } dt ? $" ({dt:yyyy-MM-dd})" : "")} · {d.Provider} · {d.Inf}";
    /// <summary>
    /// AttachTimes treats the text before " (" as the display name, so this format must keep that
    /// separator.
    /// </summary>
    private static string Display(ServiceEntry s) => s.Display.Length > 0 && s.Display != s.Name ? s.Display + " (" + s.Name + ")" : s.Name;
    /// <summary>사람이 읽는 시작 유형명.</summary>
    public static string Mode(string m) => m.ToLowerInvariant() switch
    {
        "auto" => "자동", "manual" => "수동", "disabled" => "사용 안 함", "boot" => "부팅", "system" => "시스템", _ => m,
    };

    /// <summary>사용자 단위 서비스 이름에 붙는 4~8자리 16진 인스턴스 식별자.</summary>
    private static readonly Regex PerUserService = new(@"_[0-9a-f]{4,8}$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// 이벤트 로그의 기록 시각을 항목에 붙인다.
    /// </summary>
    public static void AttachTimes(List<ConfigChange> changes, ConfigState baseline, IReadOnlyList<ChangeEvent> events)
    {
        foreach (var c in changes)
        {
            // Settings, startup entries, tasks and exclusions have no event category and keep
            // their detection-based source.
            var cat = c.Kind switch
            {
                ChangeKind.ProgramAdded or ChangeKind.ProgramRemoved or ChangeKind.ProgramUpdated => "program",
                ChangeKind.DriverChanged or ChangeKind.DriverAdded => "driver",
                ChangeKind.ServiceStartChanged or ChangeKind.ServiceAdded => "service",
                ChangeKind.UpdateInstalled or ChangeKind.UpdateRemoved => "update",
                _ => null,
            };
            if (cat == null) continue;
            // Drivers match on the device name in Title, and the others match on Target (program
            // name, KB or service name). Services also match on the display part before " (".
            var needle = c.Kind is ChangeKind.ServiceStartChanged or ChangeKind.ServiceAdded ? c.Target
                       : c.Kind is ChangeKind.DriverChanged or ChangeKind.DriverAdded ? c.Title
                       : c.Target;
            // 같은 종류·같은 이름의 이벤트가 여럿이면 가장 먼저 기록된 것을 고른다.
            var ev = events.Where(e => e.Category == cat && e.At >= baseline.Taken.AddHours(-1) && e.At <= c.DetectedAt
                                       && (e.Text.Contains(needle, StringComparison.OrdinalIgnoreCase)
                                           || (c.Kind is ChangeKind.ServiceStartChanged or ChangeKind.ServiceAdded
                                               && c.Title.Length > 0 && e.Text.Contains(c.Title.Split(" (")[0], StringComparison.OrdinalIgnoreCase))))
                           .OrderBy(e => e.At).FirstOrDefault();
            // This runs after Diff, so a matched event replaces an install-date time set by Dated
            // or the update branch.
            if (ev != null) { c.At = ev.At; c.AtSource = "Windows 기록"; }
        }
    }
}
