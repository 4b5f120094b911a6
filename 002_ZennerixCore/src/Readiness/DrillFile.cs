using System.Collections.Generic;

namespace Zennerix.Core.Readiness;

// 복원 검증 훈련 모델.
// "백업 파일이 실제로 읽히는지"를 정상값으로 비교합니다 — 일치 N/20.
//   일치 = 원본과 해시가 같음  /  읽기확인 = 백업은 읽히고 원본이 없음
//   불일치 = 백업만 다름 (원본이 새로 바뀌었을 수 있음)  /  읽기실패 = 백업을 못 읽음

// 백업 한 항목
public sealed record DrillFile(string Rel, long Size, System.DateTime ModifiedUtc);

public enum DrillOutcome { 일치, 읽기확인, 불일치, 읽기실패 }

// 표본 한 항목
public sealed record DrillItem(string Rel, long Size, DrillOutcome Outcome, string Note);

// 마지막 결과 — 기록/보고에 씁니다
public sealed class DrillResult
{
    public System.DateTime TimeUtc { get; set; }
    public string Drive { get; set; } = "";
    public long Bytes { get; set; }
    public List<DrillItem> Items { get; set; } = new();
    public string Settings { get; set; } = "";
    public string Image { get; set; } = "";
    /// <summary>
    /// A non-empty Error makes Passed false, and Basis then shows only this text.
    /// </summary>
    public string Error { get; set; } = "";   // 아예 못 함(백업 위치·날짜를 모름)

    /// <summary>
    /// 복원 검증을 한 번도 하지 않은 상태 — 통과하지 않은 결과로 센다. 부를 때마다 새 것을 준다.
    /// </summary>
    public static DrillResult NeverRan => new() { Error = "복원 검증을 한 적 없음" };

    /// <summary>
    /// These counts are left out of JSON, so the history file stores only Items and the counts are
    /// recomputed after loading.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public int Matched => System.Linq.Enumerable.Count(Items, i => i.Outcome == DrillOutcome.일치);
    [System.Text.Json.Serialization.JsonIgnore]
    public int ReadOnly => System.Linq.Enumerable.Count(Items, i => i.Outcome == DrillOutcome.읽기확인);
    [System.Text.Json.Serialization.JsonIgnore]
    public int Bad => System.Linq.Enumerable.Count(Items, i => i.Outcome is DrillOutcome.불일치 or DrillOutcome.읽기실패);
    /// <summary>
    /// A drill passes only with no Error, at least one sample, and no mismatch or read failure.
    /// Read-only items, where the original is missing, never fail it, and an empty sample list
    /// never passes.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool Passed => Error.Length == 0 && Items.Count > 0 && Bad == 0;
}
