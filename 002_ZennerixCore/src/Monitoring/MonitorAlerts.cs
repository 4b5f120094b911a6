using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zennerix.Core.Monitoring;

// 경고/지속판단 순수 규칙 + 이벤트 로그 기록.

/// <summary>에이전트 프로세스의 수명 동안 유지되는 지속/쿨다운 상태 — alerts_state.json으로 재시작을 넘어 잇는다.</summary>
public sealed class MonitorState
{
    /// <summary>
    /// Counted in consecutive samples, not minutes.
    /// </summary>
    public int CpuStreak { get; set; }
    public int MemStreak { get; set; }
    public int BusyStreak { get; set; }
    public Dictionary<string, DateTime> LastAlert { get; set; } = new();
    public long Tick { get; set; }
    public DateTime LastEventCheck { get; set; }

    /// <summary>기록이 없으면 허용.</summary>
    public bool AlertAllowed(string type, double hours, DateTime now) =>
        LastAlert.TryGetValue(type, out var last) ? (now - last).TotalHours >= hours : true;

    public static MonitorState Load(string path, DateTime bootTime)
    {
        // Only LastEventCheck and LastAlert are restored, so streaks and Tick start again from
        // zero after every restart.
        var st = new MonitorState { LastEventCheck = bootTime };
        try
        {
            if (!File.Exists(path)) return st;
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var root = doc.RootElement;

            // The later of the saved time and boot time wins, so events before boot are not read
            // again.
            if (root.TryGetProperty("LastEventCheck", out var lec) &&
                DateTime.TryParse(lec.GetString(), CultureInfo.InvariantCulture,
                                  DateTimeStyles.RoundtripKind, out var dt))
                if (dt > st.LastEventCheck) st.LastEventCheck = dt;   // bootTime보다 새것을 택함

            if (root.TryGetProperty("LastAlert", out var la) && la.ValueKind == JsonValueKind.Object)
            {
                // Entries whose time does not parse are dropped, and that alert type is allowed
                // again.
                foreach (var p in la.EnumerateObject())
                    if (DateTime.TryParse(p.Value.GetString(), CultureInfo.InvariantCulture,
                                          DateTimeStyles.RoundtripKind, out var t))
                        st.LastAlert[p.Name] = t;
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException or InvalidOperationException) { /* 없거나 손상 — 빈 상태로 시작 */ }
        return st;
    }

    public void Save(string path)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            var doc = new
            {
                LastEventCheck = LastEventCheck.ToString("o", CultureInfo.InvariantCulture),
                LastAlert = LastAlert.ToDictionary(kv => kv.Key, kv => kv.Value.ToString("o", CultureInfo.InvariantCulture)),
            };
            // Writes only the two fields Load reads back.
            File.WriteAllText(path, JsonSerializer.Serialize(doc));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // 로컬 에이전트 부가 데이터(alerts_state.json 등) 저장 실패는 모니터링을 멈추지 않는다.
            return;
        }
    }
}

public static class MonitorRules
{
    /// <summary>샘플 하나를 반영하고 새로 생긴 경고를 낸다(상태 갱신 포함). 보낸 경고는 반환값으로 준다.</summary>
    public static List<MonitorAlert> Evaluate(
        MonitorState st, MonitorSample s, CriticalEvents ev, bool? defenderOffWithoutOtherAv,
        MonitorOptions o, string systemDrive, Func<string, string> topConsumers)   // metric: "Cpu"|"Mem"
    {
        st.Tick++;
        var alerts = new List<MonitorAlert>();

        void Send(string type, double cooldown, string title, string text)
        {
            // Cooldown is measured against sample time, not wall time. A streak that stays high
            // sends again only once the cooldown has passed.
            if (!st.AlertAllowed(type, cooldown, s.Time)) return;
            st.LastAlert[type] = s.Time;
            alerts.Add(new MonitorAlert(type, title, text, "경고"));
        }

        // 지속 판단 — 임계 이상이면 연속 횟수 증가, 아니거나 읽지 못하면 0.
        st.CpuStreak = s.Cpu is { } cpu && cpu >= o.CpuLimit ? st.CpuStreak + 1 : 0;
        st.MemStreak = s.Mem is { } mem && mem >= o.MemLimit ? st.MemStreak + 1 : 0;
        st.BusyStreak = s.DiskBusy is { } busy && busy >= o.BusyLimit ? st.BusyStreak + 1 : 0;
        // Integer minutes, rounded down. Streak 5 at 60 seconds gives 5; Streak 3 at 30 seconds
        // gives 1, not 1.5.
        int minutes = o.Streak * o.IntervalSeconds / 60;

        if (st.CpuStreak >= o.Streak) Send("CPU",  o.CooldownHours, "CPU 과부하",
            $"CPU 사용률이 {minutes}분 넘게 {o.CpuLimit}% 이상입니다. 많이 쓰는 프로그램: {topConsumers("Cpu")}");
        if (st.MemStreak >= o.Streak) Send("MEM",  o.CooldownHours, "메모리 부족",
            $"메모리 사용률이 {minutes}분 넘게 {o.MemLimit}% 이상입니다. 많이 쓰는 프로그램: {topConsumers("Mem")}");
        if (st.BusyStreak >= o.Streak) Send("BUSY", o.CooldownHours, "디스크 과부하",
            $"디스크 사용률이 {minutes}분 넘게 {o.BusyLimit}% 이상입니다. 체감 속도가 느려질 수 있습니다.");

        // 디스크 여유 — 지속 판단 없음, 쿨다운 24시간.
        if (s.FreePct is { } free && free < o.FreeLimit)
            Send("FREE", 24, "저장 공간 부족", systemDrive
                + " 남은 공간이 " + free.ToString("0.0", CultureInfo.InvariantCulture)
                + "%입니다. 빠른 정리(DravoRia fix Cleanup)를 실행하세요.");

        // 이벤트 로그 — 확인 시각 갱신
        st.LastEventCheck = s.Time;
        // One-hour cooldown, independent of CooldownHours.
        if (ev.Bsod > 0) Send("BSOD", 1, "블루스크린 발생",
            "최근 블루스크린으로 다시 시작된 기록이 있습니다. 전체 점검(DravoRia diagnose)을 실행하세요.");
        if (ev.DiskErrors > 0 || ev.BackupIoFailures > 0)
        {
            var (key, per, title, text) = DiskErrorAlert(ev);
            Send(key, per, title, text);
        }

        // Defender만 있는데 꺼져 있음
        if (defenderOffWithoutOtherAv == true) Send("AV", o.CooldownHours, "백신 꺼짐",
            "Microsoft Defender 실시간 보호가 꺼져 있고 다른 백신도 없습니다. Windows 보안에서 켜세요.");
        return alerts;
    }

    /// <summary>디스크 오류 경고 본문 — 이벤트의 디스크별 건수와 현재 연결 여부로 판정. (key, per, title, text).</summary>
    public static (string Key, double Per, string Title, string Text) DiskErrorAlert(CriticalEvents ev)
    {
        // Count per disk number, keyed in ascending order. DiskCounts and goneNote index this map, so
        // they may only be passed its keys.
        var counts = (ev.ErrorDisks ?? Array.Empty<int>()).GroupBy(n => n).OrderBy(g => g.Key)
                                                          .ToDictionary(g => g.Key, g => g.Count());
        var present = ev.PresentDisks;
        string DiskLabel(int n) => present != null && present.TryGetValue(n, out var dl) && dl.Length > 0
            ? $"디스크 {n} ({dl})" : $"디스크 {n}";
        string DiskCounts(IEnumerable<int> ds) => string.Join(", ", ds.Select(n => $"{DiskLabel(n)} {counts[n]}건"));
        // When presence is unknown, no disk counts as gone.
        var gone = present == null ? new List<int>() : counts.Keys.Where(n => !present.ContainsKey(n)).ToList();
        string goneNote = gone.Count > 0
            ? $" 같은 때 지금은 없는 {string.Join("·", gone.Select(n => $"디스크 {n}"))}에서 {gone.Sum(n => counts[n])}건 (백업 이미지 가상 디스크일 수 있음)." : "";

        int backupCount = ev.BackupDisk is { } bd && counts.TryGetValue(bd, out var bc) ? bc : 0;
        // The backup-drive case takes priority over the other disk messages. An I/O failure alone
        // is enough, even with no counted read/write errors.
        if (backupCount > 0 || ev.BackupIoFailures > 0)
        {
            // 입출력 실패면 읽기·쓰기 오류 건수가 0이어도 백업 장치 문제다.
            var evidence = new List<string>();
            if (backupCount > 0) evidence.Add($"읽기·쓰기 오류 {backupCount}건");
            if (ev.BackupIoFailures > 0) evidence.Add($"입출력 실패로 섀도 복사본 중단 {ev.BackupIoFailures}건");
            if (ev.DelayedWriteFailures > 0) evidence.Add($"지연된 쓰기 실패 {ev.DelayedWriteFailures}건");
            // 백업 드라이브 문제면 지금 연결된 다른 디스크의 오류도 함께 알린다.
            var cur = counts.Keys.Where(n => n != ev.BackupDisk && (present == null || present.ContainsKey(n))).ToList();
            string also = cur.Count > 0 ? " 다른 디스크 오류도 있습니다: " + DiskCounts(cur) + "." : "";
            return ("BACKUPDRIVE", 1, "백업 드라이브 연결 문제",
                $"백업 드라이브({ev.BackupLetter}:)에서 {string.Join(", ", evidence)}이 기록됐습니다. " +
                $"연결이 순간 끊겼을 수 있습니다. 케이블과 포트(본체의 USB 3 포트에 직접)를 확인하고, " +
                $"이 시각 이후 백업은 다시 하세요.{also}{goneNote}");
        }
        if (counts.Count > 0 && present != null)
        {
            var stillThere = counts.Keys.Where(present.ContainsKey).ToList();
            // Every disk with errors is now gone. The separate DISKGONE key with a 24-hour
            // cooldown keeps these reports from blocking a real DISKERR.
            if (stillThere.Count == 0)
                return ("DISKGONE", 24, "디스크 기록 (지금은 없는 디스크)",
                    "지금 연결돼 있지 않은 " + DiskCounts(counts.Keys) +
                    "의 읽기·쓰기 오류가 기록됐습니다. 시스템 이미지 백업이 잠깐 연결하는 임시 가상 디스크나 " +
                    "빼낸 USB 장치에서 생기는 경우가 많습니다. 반복되면 확인하세요.");
            return ("DISKERR", 1, "디스크 오류",
                DiskCounts(stillThere) + "의 읽기·쓰기 오류가 기록됐습니다. 중요한 파일을 백업하고 전체 점검을 실행하세요." + goneNote);
        }
        // Used when there are no per-disk numbers or presence is unknown, so only the total
        // ev.DiskErrors can be reported.
        return ("DISKERR", 1, "디스크 오류",
            $"디스크 읽기·쓰기 오류가 {ev.DiskErrors}건 기록됐습니다. 중요한 파일을 백업하고 전체 점검을 실행하세요.");
    }

    /// <summary>백신 WMI 읽기 주기 판정(약 30분마다) — tick%N==1.</summary>
    public static bool ShouldCheckAntivirus(long tick, MonitorOptions o)
    {
        // Sample count for about 30 minutes, never below 1. At 60-second intervals this is 30, so
        // checks fall on ticks 1, 31, 61 and so on. Tick reaches 1 on the first Evaluate, so the
        // first sample also checks.
        int every = Math.Max(1, 1800 / Math.Max(1, o.IntervalSeconds));
        // The every == 1 case is needed because tick % 1 is always 0 and would never equal 1.
        return tick % every == 1 || every == 1;
    }

}

/// <summary>
/// 이벤트 로그 기록 — monitor_alerts.csv / 모니터링_yyyyMM.csv / 프로그램문제_yyyyMM.csv (UTF-8 BOM).
/// 남은공간 열 이름에는 시스템 드라이브 문자를 쓴다.
/// </summary>
public sealed class MonitorLog
{
    private readonly string _logDir;
    public MonitorLog(string logDir) => _logDir = logDir;

    public string AlertFile => Path.Combine(_logDir, "monitor_alerts.csv");
    /// <summary>
    /// One file per month of the sample's own time, so a sample just after midnight on the 1st
    /// starts a new file.
    /// </summary>
    public string SampleFile(DateTime t) => Path.Combine(_logDir, $"모니터링_{t:yyyyMM}.csv");
    public string AppProblemFile(DateTime t) => Path.Combine(_logDir, $"프로그램문제_{t:yyyyMM}.csv");

    /// <summary>샘플 한 줄 — 숫자면 소수 1자리(InvariantCulture), 없으면 빈 칸.</summary>
    public void WriteSample(MonitorSample s, string systemLetter)
    {
        // Math.Round uses round-half-to-even by default, so 12.25 is written as 12.2.
        string N(double? v) => v is { } x ? Math.Round(x, 1).ToString(CultureInfo.InvariantCulture) : "";
        Append(SampleFile(s.Time),
            $"시간,CPU%,메모리%,{systemLetter}남은공간%,디스크사용%",
            $"{s.Time:yyyy-MM-dd HH:mm},{N(s.Cpu)},{N(s.Mem)},{N(s.FreePct)},{N(s.DiskBusy)}");
    }

    /// <summary>경고 한 줄 — 파일이 새로 생길 때만 헤더를 쓴다.</summary>
    public void WriteAlert(DateTime t, MonitorAlert a) => Append(AlertFile,
        "\"시간\",\"종류\",\"내용\",\"심각도\"",
        string.Join(",", Safety.CsvChangeLog.Quote(t.ToString("yyyy-MM-dd HH:mm")), Safety.CsvChangeLog.Quote(a.Title), Safety.CsvChangeLog.Quote(a.Text), Safety.CsvChangeLog.Quote(a.Severity)));

    /// <summary>프로그램 충돌/멈춤 한 줄씩. 줄 문구(충돌/멈춤)는 그대로.</summary>
    public void WriteAppProblems(DateTime t, IEnumerable<string> crashes, IEnumerable<string> hangs)
    {
        // Crashes are written before hangs. Blank program names are skipped, so an empty list
        // writes nothing and creates no file.
        foreach (var (exe, kind) in crashes.Select(c => (Exe: c, Kind: "충돌")).Concat(hangs.Select(h => (Exe: h, Kind: "멈춤"))))
            if (!string.IsNullOrWhiteSpace(exe)) Append(AppProblemFile(t), "\"시간\",\"프로그램\",\"종류\"",
                string.Join(",", Safety.CsvChangeLog.Quote(t.ToString("yyyy-MM-dd HH:mm")), Safety.CsvChangeLog.Quote(exe), Safety.CsvChangeLog.Quote(kind)));
    }

    private static void Append(string file, string header, string line)
    {
        // 파일이 없을 때만 헤더를 쓰고 한 줄을 덧붙인다.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // The header is written with a BOM only when the file is created. Appends carry no
            // BOM, so none appears mid-file.
            if (!File.Exists(file)) File.WriteAllText(file, header + Environment.NewLine, new System.Text.UTF8Encoding(true));
            File.AppendAllText(file, line + Environment.NewLine, new System.Text.UTF8Encoding(false));
        }
        // 이벤트 로그 CSV 기록은 모니터링/진단 데이터일 뿐이므로 실패해도 조용히 넘긴다.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
