using DravoRia.Platform;
using Zennerix.Core.Changes;
using Zennerix.Core.Diagnostics;
using Zennerix.Core.Safety;

namespace DravoRia;

/// <summary>
/// 부팅 도우미 — 창의 <c>[부팅 도우미]</c> 와 <c>boot</c> 명령.
/// 목록 = 켜져 있는 시작 프로그램 + 지난 부팅 때 느렸던 항목 이름 +
/// 끄면 안 되는 보안 제품 예외.
///
/// 끄기는 시작 프로그램 실행 승인 값 한 칸(되돌릴 수 있음, 원본 이진값을
/// 되돌림 정보에 보관), 적용은 다음 부팅부터.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class BootCenter
{
    private readonly AgentPaths _paths;
    private readonly IClock _clock;
    private readonly bool _dryRun;
    private readonly System.Action<string> _w;

    public BootCenter(AgentPaths paths, IClock clock, bool dryRun, System.Action<string> echo)
    {
        _paths = paths;
        _clock = clock;
        _dryRun = dryRun;
        _w = echo;
    }

    /// <summary>되돌림 정보 파일 경로.</summary>
    public string StateFile => Path.Combine(_paths.LogDir, "부팅도우미.json");

    /// <summary>현재 시작 프로그램 목록 + 추천을 합친 후보.</summary>
    public List<BootCandidate> Candidates()
    {
        var startup = ConfigCollector.StartupEntries();
        var slow = SlowBootNames();
        var prods = AiSecurityCollector.AvProducts();
        // A null product list is passed on as an empty name list.
        return BootHelper.Classify(startup, slow,
            prods?.Select(p => p.Name) ?? System.Array.Empty<string>());
    }

    /// <summary>후보 화면 출력.</summary>
    public void Print(IReadOnlyList<BootCandidate> list)
    {
        if (list.Count == 0) { _w("켜져 있는 시작 프로그램이 없습니다."); return; }
        _w("시작 프로그램 (켜져 있는 것) — 번호 · 추천 · (우선순위) · 이름 · 이유 — 위에서부터 끄면 됨");
        foreach (var c in list)
            _w($"  {c.No,2}. [{Label(c.Advice)}] ({BootHelper.Tier(c.Priority)}) {c.Entry.Name} — {c.Reason}");
        _w("끄기: boot apply 추천 --approve 이름  또는  boot apply 1,3 --approve 이름   (잠금 항목은 고를 수 없음)");
    }

    /// <summary>추천 표시 꼬리표.</summary>
    public static string Label(BootAdvice a) => a switch
    {
        BootAdvice.Off => "끄기 추천",
        BootAdvice.Keep => "잠금·그대로",
        _ => "선택",
    };

    /// <summary>고른 항목을 끈다 (되돌림 정보에 원본 이진값 + 시점 보관).</summary>
    public async Task<int> ApplyAsync(IReadOnlyList<BootCandidate> picked, string by, CancellationToken ct)
    {
        if (picked.Count == 0)
        {
            _w("고른 항목이 없습니다.");
            return 0;
        }
        // The before-times baseline is measured only when nothing is still off or none was
        // recorded, so a second round of disabling is compared against the first baseline.
        var state = BootHelperState.Load(StateFile);
        var exec = new ChangeExecutor(new CsvChangeLog(_paths.ChangeLogFile, _clock), _dryRun, _w);
        var actions = new WindowsRevertActions(exec, _paths);
        // 끄기 전 측정: 지난 부팅 시간 (첫 조정이면 기준, 효과 표시의 '전')
        if (!state.Active.Any() || state.BeforeSeconds.Count == 0)
            state.BeforeSeconds = BootTimes().Select(b => b.Sec).ToList();
        int n = 0;
        // Locked items are skipped even when picked by number, and they count toward nothing.
        foreach (var c in picked.Where(c => c.Advice != BootAdvice.Keep))
        {
            // The approval value must be read before disabling, because disabling overwrites it
            // and revert writes this copy back.
            var prev = WindowsRevertActions.ReadApprovedHex(c.Entry);
            var r = await actions.DisableStartupAsync(c.Entry, by, ct);
            _w("  " + c.Entry.Name + ": " + r);
            // A dry run changes nothing, so it leaves no undo record and is not counted.
            if (r.StartsWith("성공", StringComparison.Ordinal) && !_dryRun)
            {
                state.Changes.Add(new BootChange
                {
                    Location = c.Entry.Location,
                    Name = c.Entry.Name,
                    Command = c.Entry.Command,
                    PrevHex = prev,
                    WhenUtc = _clock.Now.ToUniversalTime(),
                    By = by,
                });
                n++;
            }
        }
        if (n > 0)
        {
            // The first apply time is kept across later rounds until everything has been reverted.
            state.AppliedUtc ??= _clock.Now.ToUniversalTime();
            state.Save(StateFile);
            _w($"{n}개를 껐습니다. 다음 부팅부터 적용됩니다. 되돌리려면 [부팅 도우미 되돌리기] (또는 boot revert all --approve 이름).");
        }
        else if (_dryRun)
        {
            _w("모의 실행이라 실제로 바꾸지 않았습니다 (기록만).");
        }
        return n;
    }

    /// <summary>부팅 도우미가 끈 항목 목록 (안 되돌려진 것).</summary>
    public List<BootChange> Active() => BootHelperState.Load(StateFile).Active.ToList();

    /// <summary>되돌리기 (which = 목록 번호, null 이면 전부).</summary>
    public async Task<int> RevertAsync(IReadOnlyCollection<int>? which, string by, CancellationToken ct)
    {
        var state = BootHelperState.Load(StateFile);
        var active = state.Active.ToList();
        if (active.Count == 0)
        {
            _w("부팅 도우미로 끈 항목이 없습니다.");
            return 0;
        }
        var exec = new ChangeExecutor(new CsvChangeLog(_paths.ChangeLogFile, _clock), _dryRun, _w);
        var actions = new WindowsRevertActions(exec, _paths);
        int n = 0;
        for (int i = 0; i < active.Count; i++)
        {
            // Numbers are 1-based positions in the Active order, the same numbering Status prints.
            // Numbers outside the range match nothing.
            if (which != null && !which.Contains(i + 1)) continue;
            var c = active[i];
            var r = await actions.RestoreStartupAsync(
                new StartupEntry(c.Location, c.Name, c.Command, false), c.PrevHex, by, ct);
            _w("  " + c.Name + ": " + r);
            if (r.StartsWith("성공", StringComparison.Ordinal) && !_dryRun)
            {
                c.RevertedUtc = _clock.Now.ToUniversalTime();
                c.RevertedBy = by;
                n++;
            }
        }
        if (n > 0)
        {
            // Once every item is back on, the apply time and baseline are cleared so the next
            // apply measures a fresh baseline.
            if (!state.Active.Any())
            {
                state.AppliedUtc = null;
                state.BeforeSeconds.Clear();
            }
            state.Save(StateFile);
            _w($"{n}개를 되돌렸습니다 (다시 켜짐). 다음 부팅부터 적용됩니다.");
        }
        return n;
    }

    /// <summary>현재 상태 + 부팅 시간 효과 요약 (화면 출력).</summary>
    public void Status()
    {
        var act = Active();
        if (act.Count == 0) _w("부팅 도우미로 끈 항목: 없음");
        else
        {
            _w($"부팅 도우미로 끈 항목 {act.Count}개 (되돌리기 번호):");
            for (int i = 0; i < act.Count; i++)
                _w($"  {i + 1}. {act[i].Name} — {act[i].WhenUtc.ToLocalTime():yyyy-MM-dd HH:mm} · 승인 {act[i].By}");
        }
        _w(BootHelper.Effect(BootHelperState.Load(StateFile), BootTimes()));
    }

    /// <summary>
    /// 최근 최대 10회 부팅 시각(UTC, 진단-성능 운영 로그 이벤트 100) +
    /// 부팅 시간(초).
    /// </summary>
    public static List<(System.DateTime Utc, double Sec)> BootTimes()
    {
        // 이벤트 로그를 읽을 수 없는 곳(Mono)에서는 읽는 메서드를 부르는 순간 TypeLoadException — 목록만 빈다.
        try { return ReadBootTimes(); } catch (System.TypeLoadException) { return []; }
    }

    private static List<(System.DateTime Utc, double Sec)> ReadBootTimes()
    {
        var list = new List<(System.DateTime, double)>();
        try
        {
            var q = new System.Diagnostics.Eventing.Reader.EventLogQuery(
                "Microsoft-Windows-Diagnostics-Performance/Operational",
                System.Diagnostics.Eventing.Reader.PathType.LogName,
                "*[System[(EventID=100)]]"){ ReverseDirection = true };
            using var rd = new System.Diagnostics.Eventing.Reader.EventLogReader(q);
            // Newest events come first. Events without a positive BootTime are skipped and do not
            // count toward the 10.
            for (var e = rd.ReadEvent(); e != null && list.Count < 10; e = rd.ReadEvent())
            using (e)
            {
                // BootTime is in milliseconds, so 45200 becomes 45.2 seconds.
                var ms = double.TryParse(Data(e, "BootTime"), out var v) ? v : 0;
                if (ms > 0 && e.TimeCreated is { } t) list.Add((t.ToUniversalTime(), ms / 1000.0));
            }
        }
        catch (System.Diagnostics.Eventing.Reader.EventLogException) { }
        catch (System.UnauthorizedAccessException) { }
        // If the log is missing or access is denied, the list is empty rather than an exception.
        return list;
    }

    /// <summary>
    /// 최근 30일 부팅 성능 저하 이벤트(101·102·103) 에 적힌 항목 이름들
    /// (최근 순, 최대 500건). 실패해도 목록만 비면 된다 (진단 전용).
    /// </summary>
    public static List<string> SlowBootNames()
    {
        try { return ReadSlowBootNames(); } catch (System.TypeLoadException) { return []; }
    }

    private static List<string> ReadSlowBootNames()
    {
        var names = new List<string>();
        try
        {
            // timediff compares in milliseconds. 30 days is 2,592,000,000, which is why a long is
            // used.
            var since = (long)System.TimeSpan.FromDays(30).TotalMilliseconds;
            using var rd = new System.Diagnostics.Eventing.Reader.EventLogReader(
                new System.Diagnostics.Eventing.Reader.EventLogQuery(
                    "Microsoft-Windows-Diagnostics-Performance/Operational",
                    System.Diagnostics.Eventing.Reader.PathType.LogName,
                    $"*[System[(EventID=101 or EventID=102 or EventID=103) " +
                    $"and TimeCreated[timediff(@SystemTime) <= {since}]]]")
                { ReverseDirection = true });
            // The same item may appear once per slow boot, and duplicates are kept.
            for (var e = rd.ReadEvent(); e != null && names.Count < 500; e = rd.ReadEvent())
            using (e)
            {
                var name = Data(e, "FriendlyName");
                // FriendlyName is preferred. Events with neither field are dropped and do not
                // count toward the 500.
                if (string.IsNullOrEmpty(name)) name = Data(e, "Name");
                if (string.IsNullOrEmpty(name)) continue;
                names.Add(name);
            }
        }
        catch (System.Diagnostics.Eventing.Reader.EventLogException) { }
        catch (System.UnauthorizedAccessException) { }
        return names;
    }

    /// <summary>이벤트 XML 의 Data 항목 값.</summary>
    private static string? Data(System.Diagnostics.Eventing.Reader.EventRecord e, string name)
    {
        try
        {
            // The whole event XML is parsed on every call. The name match is case-sensitive, and
            // the first match wins.
            var doc = System.Xml.Linq.XDocument.Parse(e.ToXml());
            System.Xml.Linq.XNamespace ns = "http://schemas.microsoft.com/win/2004/08/events/event";
            return doc.Descendants(ns + "Data")
                .FirstOrDefault(d => (string?)d.Attribute("Name") == name)?.Value;
        }
        catch (System.Xml.XmlException) { return null; }
    }
}
