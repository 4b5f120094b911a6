namespace Zennerix.Core.Remediation;

/// <summary>
/// 항목을 누가 고치는가 — 세션 파일에 이름으로 저장한다.
/// Auto = Zennerix 가 수정(FixKey)을 실행, User = 사람이 안내(설정 도우미 포함)를 따라 한다.
/// </summary>
public enum RemedyKind { Auto, User }

/// <summary>항목 진행 상태 — 세션 파일에 이름으로 저장한다.</summary>
public enum RemedyState
{
    /// <summary>아직 손대지 않음 (새 항목, 또는 다음 방법으로 넘어간 항목).</summary>
    Open,
    /// <summary>자동 조치를 실행함 — 다시 점검 전.</summary>
    AutoDone,
    /// <summary>자동 조치(도우미 포함)가 실패함.</summary>
    AutoFailed,
    /// <summary>사람이 조치했다고 표시함 — 다시 점검 전.</summary>
    UserDone,
    /// <summary>다시 점검에서 정상으로 확인됨.</summary>
    Resolved,
    /// <summary>조치했는데 다시 점검에서 그대로 — 다음 방법으로.</summary>
    Remaining,
    /// <summary>조치했지만 기간 기록(30일 등)이 남아 있어 기간이 지나기를 기다림.</summary>
    HistoryPending,
}

/// <summary>화면의 단계 칩 — 선언 순서가 ①~⑤ 표시 순서다 (FollowUp.Stages).</summary>
public enum RemedyStage { 점검, 점검결과, 자동조치, 수동조치, 미조치 }

/// <summary>
/// 항목을 어떻게 고치는가 (AutoCoverage.Way). 순서가 뜻을 가진다: Agent 까지가 자동 조치 단계(③),
/// Guided 는 수동 조치 단계(④), None 은 할 일 없음.
/// </summary>
public enum FixWay { Auto, AutoHelper, Agent, Guided, None }
