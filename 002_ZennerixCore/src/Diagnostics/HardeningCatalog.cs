namespace Zennerix.Core.Diagnostics;

/// <summary>
/// PC 전수 조사의 '더 튼튼하게' 항목 목록과, 점검 결과를 항목별로 묶는 집계.
/// 껍데기(윈도우 구조체)는 값만 채우고, 목록·집계 규칙은 여기 두어 테스트로 지킨다.
/// </summary>
public static class HardeningCatalog
{
    /// <summary>점검하는 약점 하나. <paramref name="Short"/>는 결과에 적힌 이름,
    /// <paramref name="Fix"/>는 이어지는 도우미·따라하기 안내다.</summary>
    public sealed record Entry(string Area, string Item, string Short, string Fix);

    /// <summary>현실에서 흔히 겪는 약점 목록. 여기 없는 건 아예 손대지 않는다.</summary>
    public static readonly IReadOnlyList<Entry> All = new[]
    {
        new Entry("보안", "변조 보호 (Tamper Protection)", "변조 보호",         "따라하기: Windows 보안 > 바이러스 및 위협 방지 설정 > 변조 보호 켜기"),
        new Entry("보안", "백신 검사 제외",                 "백신 검사 제외",     "따라하기: 넓은 제외(드라이브 전체·임시 폴더·실행 파일 확장자)를 지우기"),
        new Entry("보안", "기본 관리자 계정 (Administrator)", "기본 관리자 계정",  "따라하기: 기본 Administrator 계정 끄기"),
        new Entry("보안", "관리자 계정 수",                 "관리자 계정 수",     "따라하기: 쓰지 않는 관리자 계정을 표준 사용자로"),
        new Entry("보안", "공격 차단 규칙 (ASR)",           "공격 차단 규칙",     "도우미: 공격 차단 규칙 (기록만 → 차단)"),
        new Entry("보안", "탐지 기록 (명령줄·PowerShell)",  "탐지 기록",         "도우미: 탐지 기록 켜기"),
        new Entry("보안", "랜섬웨어 방지 (제어된 폴더 액세스)", "랜섬웨어 방지",  "도우미: 랜섬웨어 방지 (기록만 → 켜기)"),
        new Entry("보안", "자격 증명 보호 (LSA·WDigest)",    "자격 증명 보호",   "도우미: 자격 증명 보호 (PC 다시 시작)"),
        new Entry("디스크", "고장 예측 (추세)",                "디스크 고장 예측",  "도우미: 백업 도우미 → 교체 계획"),
        new Entry("변경", "변경 뒤 생긴 문제 (원인 의심)",     "변경 뒤 문제",      "도우미: 변경 되돌리기 도우미"),
    };

    /// <summary>한 PC가 보고한 걸림 하나.</summary>
    public sealed record Issue(string Area, string Item, string Status, string Value);

    /// <summary>
    /// 항목마다 걸린 PC를 모은다. PC 하나당 항목별로 첫 걸림만 센다.
    /// '위험'이 먼저, 그다음 PC 이름 순. 보고한 PC 수는 전체 PC 수다.
    /// </summary>
    public static List<Row> Summarize(IEnumerable<(string Pc, IReadOnlyList<Issue> Issues)> pcs)
    {
        // Materialize once, because every entry walks the list again and Reported needs its count.
        var all = pcs.ToList();
        // Rows follow the order of All, and every entry gets a row even with no hits. An issue
        // whose area and item match no entry is dropped.
        return All.Select(e =>
        {
            // Take(1) makes a PC that reports the same item twice count once. Any status other
            // than "위험" sorts after it. Ordinal name order does not change with culture.
            var hits = all
                .SelectMany(p => p.Issues.Where(i => Same(i, e)).Take(1).Select(i => (p.Pc, i.Status, i.Value)))
                .OrderBy(h => h.Status == "위험" ? 0 : 1)
                .ThenBy(h => h.Pc, StringComparer.Ordinal)
                .ToList();
            // Reported includes PCs with no issues at all. For example, 5 PCs with 2 hits give
            // Clean 3.
            return new Row(e, hits, all.Count);
        }).ToList();
    }

    /// <summary>점검 구역·항목이 <paramref name="e"/>와 같은지.</summary>
    public static bool Same(Issue i, Entry e) => i.Area == e.Area && i.Item == e.Item;

    /// <summary>한 약점의 집계. <paramref name="Reported"/>는 보고한 PC 수.</summary>
    public sealed record Row(Entry Entry, List<(string Pc, string Status, string Value)> Hits, int Reported)
    {
        /// <summary>'위험' 수.</summary>
        public int Danger => Hits.Count(h => h.Status == "위험");

        /// <summary>'주의' 수.</summary>
        public int Warn => Hits.Count(h => h.Status == "주의");

        /// <summary>보고했으나 걸림이 아닌 PC 수 (음수 방지).</summary>
        public int Clean => Math.Max(0, Reported - Hits.Count);
    }
}
