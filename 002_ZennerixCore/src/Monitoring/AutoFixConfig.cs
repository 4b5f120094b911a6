using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zennerix.Core.Monitoring;

/// <summary>
/// 사람이 안전하다고 봐 둔 것만 자동으로 한다. 항목은 기본으로 모두 켜져 있지만 DryRun 으로
/// 실행하면 기록만 남고 실제 조치는 하지 않는다. 관리자의 PC에서 직접 바꾸는 값이다.
/// </summary>
public sealed class AutoFixConfig
{
    /// <summary>
    /// Indented so the file stays readable when edited by hand on the PC.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public bool Enabled { get; set; } = false;
    /// 켜면 조치는 실행하지 않고 어떤 상황에 어떤 조치를 할지 기록만 남긴다.
    public bool DryRun { get; set; } = true;

    /// 멈춘 핵심 서비스를 다시 시작
    public bool RestartServices { get; set; } = true;
    /// 공간 부족 시 임시 파일 정리
    public bool CleanupLowDisk { get; set; } = true;
    /// 인터넷 연결 실패 시 DNS 캐시만 비움
    public bool FlushDnsOnFailure { get; set; } = true;
    /// 스풀러 반복 정지 시 인쇄 대기열만 비움
    public bool ResetPrintQueue { get; set; } = true;
    /// 시계가 5분 이상 어긋나면 다시 맞춘다
    public bool SyncClock { get; set; } = true;
    /// Defender 정의가 3일 이상 오래되면 갱신
    public bool UpdateDefenderSignature { get; set; } = true;
    /// 꺼진 방화벽 켜기 (회사 정책 PC는 건너뜀)
    public bool TurnOnFirewall { get; set; } = true;

    /// 서버(관리자) 설정 적용 여부. 원격 설정은 이 PC에서 한 번 저장해 승인하기 전까지는 실제로 실행하지 않는다.
    public bool LocalApproved { get; set; } = false;

    /// 유지보수 시간대. 업무 시간에 복구·업데이트 초기화를 돌리는 일을 막는다.
    public string MaintenanceHours { get; set; } = "12-13,19-23";
    /// 시스템 파일 복구·Windows 업데이트 초기화는 유지보수 시간대에만
    public bool MaintenanceRepair { get; set; } = false;

    /// 실제 조치 실행 여부(승인 전에는 항상 모의)
    [JsonIgnore] public bool EffectiveDryRun => DryRun || !LocalApproved;

    /// <summary>
    /// A missing, unreadable or malformed file, or JSON that is just null, gives the defaults.
    /// Those defaults leave automatic repair off and simulated. Other exceptions still propagate.
    /// </summary>
    public static AutoFixConfig Load(string path)
    {
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<AutoFixConfig>(File.ReadAllText(path), Json) ?? new()
                : new();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new();
        }
    }

    /// <summary>
    /// Unlike AutoFixState.Save, write errors reach the caller.
    /// </summary>
    public void Save(string path) => File.WriteAllText(path, JsonSerializer.Serialize(this, Json));

    public string Describe()
    {
        if (!Enabled) return "꺼짐 (알림만 함)";
        var done = new List<string>();
        if (RestartServices) done.Add("멈춘 핵심 서비스 다시 시작");
        if (CleanupLowDisk) done.Add("공간 부족 시 임시 파일 정리");
        if (FlushDnsOnFailure) done.Add("DNS 실패 시 DNS 캐시 비우기");
        if (ResetPrintQueue) done.Add("스풀러 반복 정지 시 인쇄 대기열 비우기");
        if (SyncClock) done.Add("시계 5분 이상 차이 시 다시 맞추기");
        if (UpdateDefenderSignature) done.Add("Defender 정의 3일 이상 오래되면 업데이트");
        if (TurnOnFirewall) done.Add("꺼진 방화벽 켜기 (회사 정책 PC 제외)");
        if (MaintenanceRepair) done.Add("유지보수 시간대(" + MaintenanceHours + ") 시스템 파일 복구·업데이트 초기화");
        // DryRun wins over the approval label, in line with EffectiveDryRun. Remote settings that
        // are not yet approved are shown as simulated.
        return (DryRun ? "켜짐 (모의: 기록만) - " : !LocalApproved ? "켜짐 (서버 정책이라 모의: PC 에서 다시 저장하면 실제 실행) - " : "켜짐 - ")
            + (done.Count == 0 ? "켠 항목 없음" : string.Join(", ", done));
    }
}

public sealed record AutoFixAction(AutoFixKind Kind, string Target, string Reason)
{
    /// <summary>
    /// Counters are kept per kind and target together, so different actions on one target are
    /// limited separately.
    /// </summary>
    public string Key => $"{Kind}:{Target}";
}

/// <summary>
/// Persisted between runs so that repeat limits survive restarts.
/// </summary>
public sealed class AutoFixState
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// 같은 대상에 같은 조치를 시도한 최근 시각
    public Dictionary<string, List<DateTime>> Attempts { get; set; } = new();
    /// 한 번 시도했지만 실패해 관리자 확인이 필요해진 대상. 계속 붙잡지 않도록 따로 둔다.
    public Dictionary<string, DateTime> Escalated { get; set; } = new();
    /// 짧은 창과 별개로, 조치를 시도한 모든 시각(1개월치만 보관)
    public Dictionary<string, List<DateTime>> History { get; set; } = new();
    /// 실패는 아니지만 수동 정리·확인이 필요해 관리자에게 알린 항목
    public Dictionary<string, DateTime> Recurring { get; set; } = new();
    /// 유지보수 대상이 나타난 시각
    public Dictionary<string, List<DateTime>> MaintSeen { get; set; } = new();
    /// 유지보수 작업을 마지막으로 실행한 시각
    public Dictionary<string, DateTime> MaintLastRun { get; set; } = new();

    /// 사용자가 없는 상태가 연속으로 이어진 실행 횟수
    public int NoUserTicks { get; set; }
    /// 유지보수 진단을 마지막으로 실행한 날짜
    public DateTime? MaintDiagDay { get; set; }

    /// <summary>
    /// A key never recorded counts as zero.
    /// </summary>
    public int MonthCount(string key, DateTime now) =>
        History.TryGetValue(key, out var l) ? l.Count(t => now - t < AutoFixRules.MonthWindow) : 0;

    /// <summary>
    /// A corrupt or unreadable file resets every counter, which lets actions be retried as if new.
    /// </summary>
    public static AutoFixState Load(string path)
    {
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<AutoFixState>(File.ReadAllText(path), Json) ?? new()
                : new();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new();
        }
    }
    public void Save(string path)
    {
        // A failed write is dropped silently. The next run then sees fewer attempts and may retry
        // sooner.
        try { File.WriteAllText(path, JsonSerializer.Serialize(this, Json)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Counts only entries inside Window. Old entries are ignored here, not removed.
    /// </summary>
    public int RecentCount(string key, DateTime now) =>
        Attempts.TryGetValue(key, out var l) ? l.Count(t => now - t < AutoFixRules.Window) : 0;

    public void Record(string key, DateTime now)
    {
        if (!Attempts.TryGetValue(key, out var times)) Attempts[key] = times = new();
        times.Add(now);
        // Pruning uses >= while counting uses <, so an entry exactly Window old is both dropped
        // and not counted. Keys that get no new attempts are never pruned.
        times.RemoveAll(t => now - t >= AutoFixRules.Window);

        if (!History.TryGetValue(key, out var hist)) History[key] = hist = new();
        hist.Add(now);
        hist.RemoveAll(t => now - t >= AutoFixRules.MonthWindow);
    }
}
