using System.Text.Json.Serialization;
using Zennerix.Core.Planning;

namespace Zennerix.Core.Incidents;

/// <summary>장애 기록 파일(incidents.json) 전체 — 장애 목록과 파일 전체에서 한 번도 되돌리지 않는 일련번호.</summary>
public sealed class IncidentFile
{
    public List<Incident> Items { get; set; } = new();
    /// <summary>INC-yyyyMMdd-NNNN 의 NNNN. IncidentEngine.Ingest 가 새 장애마다 하나씩 올린다.</summary>
    public int Seq { get; set; }
}

/// <summary>장애 상태 — 파일에는 이름으로 저장한다.</summary>
public enum IncidentState { Open, Resolved }

/// <summary>
/// 같은 유형의 장애 하나와 그 이력. 열림 → 해결 → (30일 안에 다시 나오면) 다시 열림을 한 건으로 잇는다.
/// 값은 IncidentEngine 이 바꾼다.
/// </summary>
public sealed class Incident
{
    public string Id { get; set; } = "";
    public string TypeId { get; set; } = "";
    public string Title { get; set; } = "";
    /// <summary>"위험" · "경고" · "주의" — 한 장애 안에서는 올라가기만 한다.</summary>
    public string Severity { get; set; } = "";
    public DateTime FirstSeen { get; set; }
    public DateTime LastSeen { get; set; }
    /// <summary>이번에 열린 시각 — 다시 열리면 그 신호 시각으로 옮긴다.</summary>
    public DateTime OpenedAt { get; set; }
    public DateTime? ResolvedAt { get; set; }
    public string ResolvedBy { get; set; } = "";
    public IncidentState State { get; set; } = IncidentState.Open;
    /// <summary>모든 발생 횟수 (Occurrences 를 잘라도 줄지 않음).</summary>
    public int Count { get; set; }
    /// <summary>해결된 뒤 다시 열린 횟수.</summary>
    public int Recurrences { get; set; }
    /// <summary>열린 시각마다 한 줄 (처음 + 재발).</summary>
    public List<DateTime> Episodes { get; set; } = new();
    public List<Occurrence> Occurrences { get; set; } = new();
    public List<IncidentAction> Actions { get; set; } = new();
    /// <summary>점검 키별 마지막 값 — 같은 값이 다시 오면 새 발생이 아니라 계속되는 것이다.</summary>
    public Dictionary<string, string> LastValues { get; set; } = new();

    [JsonIgnore] public bool IsOpen => State == IncidentState.Open;
    [JsonIgnore] public string StateText => IsOpen ? "열림" : "해결";
}

/// <summary>장애를 일으키는 신호 하나 — 점검 결과, 이벤트, 알림, 사용자가 말한 증상.</summary>
/// <param name="Source">"점검" · "이벤트" · "증상" · 그 밖(알림)</param>
/// <param name="Key">점검은 "영역|항목", 이벤트는 "Provider:Id", 증상은 조치 지식 id, 알림은 제목</param>
public sealed record Signal(DateTime At, string Source, string Key, string Title, string Value, string Severity);

/// <summary>장애에 붙은 발생 한 번.</summary>
public sealed record Occurrence(DateTime At, string Source, string Key, string Value, string Severity);

/// <summary>
/// 장애에 기록한 조치 한 줄. Method 는 "fix:키" · "auto:이름" · "manual" · "revert:종류" · "memo".
/// </summary>
public sealed record IncidentAction(DateTime At, string Method, string Title, string Result, string By, string Note,
    FixKey? Fix = null)
{
    /// <summary>수리인가 — 메모는 수리가 아니어서 효과 판정·자동 해결 확인에 쓰지 않는다.</summary>
    [JsonIgnore]
    public bool IsRepair => Method == "manual"
        || Method.StartsWith("fix:", StringComparison.Ordinal)
        || Method.StartsWith("auto:", StringComparison.Ordinal)
        || Method.StartsWith("revert:", StringComparison.Ordinal);
}

/// <summary>수리 한 번의 효과.</summary>
public enum Outcome { Pending, Worked, Failed }

/// <summary>장애 유형 × 조치 방법별 효과 집계 — 이 PC 것도, 서버가 모은 전체 것도 같은 모양.</summary>
public sealed record FixStat(string TypeId, string Method, string Title, int Worked, int Failed, int Pending)
{
    /// <summary>판정된 건수 — 관찰 중은 세지 않는다.</summary>
    [JsonIgnore] public int N => Worked + Failed;

    /// <summary>(효과 있음 + 1) / (판정 + 2) — 기록이 없으면 0.5.</summary>
    [JsonIgnore] public double Score => (Worked + 1.0) / (N + 2.0);

    [JsonIgnore] public string Text => $"효과 있음 {Worked}/{N}건" + (Pending > 0 ? $" (관찰 중 {Pending}건)" : "");
}
