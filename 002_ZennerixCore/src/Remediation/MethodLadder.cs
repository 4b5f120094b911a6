using Zennerix.Core.Knowledge;
using Zennerix.Core.Planning;

namespace Zennerix.Core.Remediation;

/// <summary>
/// 한 항목을 고치는 방법을 시도하는 순서.
///  원칙 1 관리기능 우선 · 2 자동·안전부터 · 3 설명보다 조치 확인 · 5 위험도 높은 것부터.
///  - 저장된 KB 단계 중 '조치(Fix)'가 있는 것만 이 목록을 짜는 데 쓰인다. 설명용 단계(Fix 없음)는 넣지 않는다.
///  - '대안'(MethodLadder.Alternatives)은 저장된 KB/점검기능 조치에 덧붙이는 보수적 보조 경로다.
///    목록 끝에 붙여 KB가 고른 조치의 순서를 바꾸지 않고, FixCatalog 에 있는 조치로만 잇는다.
/// </summary>
public static class MethodLadder
{
    /// <summary>보수적 대안 조치 맵 — 키('점검그룹|항목')마다 체계가 이미 허용한 조치로만 채운다.</summary>
    public static readonly IReadOnlyDictionary<string, FixKey[]> Alternatives = new Dictionary<string, FixKey[]>(StringComparer.Ordinal)
    {
        ["오류|블루스크린 (30일)"] = [FixKey.SystemRepair, FixKey.DriverUpdate],
        ["업데이트|업데이트 실패 (30일)"] = [FixKey.ResetWU, FixKey.Cleanup, FixKey.SystemRepair],
        ["시스템|Windows 구성요소"] = [FixKey.SystemRepair, FixKey.ResetWU],
        ["오류|안정성 지수"] = [FixKey.SystemRepair, FixKey.DriverUpdate],
        ["장치|오류 장치"] = [FixKey.DeviceRestart, FixKey.DriverUpdate],
        ["오류|시스템 오류 (7일)"] = [FixKey.DriverUpdate, FixKey.SystemRepair],
        ["오류|반복 실패 서비스 (7일)"] = [FixKey.ServiceRepair, FixKey.SystemRepair],
        ["장치|3년 이상 된 드라이버"] = [FixKey.DriverUpdate],
        ["장치|그래픽 드라이버 멈춤 (30일)"] = [FixKey.DriverUpdate, FixKey.SystemRepair],
        ["하드웨어|하드웨어 오류 기록 (30일)"] = [FixKey.DriverUpdate],
        ["디스크|디스크 오류 기록 (30일)"] = [FixKey.DiskScan],
    };

    /// <summary>직접 실행(Kind=Auto) 가능한 조치들 — first 먼저 (중복 제외)</summary>
    public static List<FixKey> Autos(string key, string? kbId, FixKey? first)
    {
        // The order is the pressed fix, then the KB steps, then the alternatives. A duplicate
        // keeps its earliest position.
        var list = new List<FixKey>();
        // 이번에 누른 조치를 가장 앞으로 — Restart 는 빼고, OpenMro 는 '복원|마지막 복원 지점' 항목에서만 살린다.
        if (first is FixKey f && f != FixKey.Restart && (f != FixKey.OpenMro || key == "복원|마지막 복원 지점"))
            add(f);
        // 선택한 문제에 연결된 저장된 KB 등록본의 조치까지 — kbId 가 있으면 그 등록본만
        var p = key.Split('|');
        // A key without exactly one '|' skips the KB lookup, so only the pressed fix and any
        // alternatives remain.
        if (p.Length == 2)
            foreach (var k in KnowledgeBase.ForCheck(p[0], p[1]).Where(k => kbId == null || k.Id == kbId))
                foreach (var st in k.Steps)
                    if (st.Fix is FixKey sf) add(sf);
        // The alternatives are appended last, so they never move ahead of fixes chosen by the KB.
        if (Alternatives.TryGetValue(key, out var alts))
            foreach (var alt in alts) add(alt);
        return list;

        void add(FixKey f)
        {
            // Restart is never listed, and OpenMro is listed only for the restore-point item.
            // Fixes missing from FixCatalog are dropped, so every entry can be run.
            if (f is not FixKey.Restart && (f != FixKey.OpenMro || key == "복원|마지막 복원 지점")
                && FixCatalog.All.ContainsKey(f) && !list.Contains(f)) list.Add(f);
        }
    }

    /// <summary>아직 시도하지 않은 조치 중 기록의 점수가 높은 것부터 — 점수가 같으면 원래 순서</summary>
    public static FixKey? NextAuto(string key, string? kbId, FixKey? first, RemedyLedger l) =>
        Autos(key, kbId, first).Where(f => !l.Tried(key, "fix:" + f))
            .Select((f, n) => (f, n)).OrderByDescending(x => l.Score(key, "fix:" + x.f)).ThenBy(x => x.n)
            .Select(x => (FixKey?)x.f).FirstOrDefault();
}
