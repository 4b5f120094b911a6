namespace Zennerix.Core.Monitoring;

/// <summary>
/// 자동 복구 알림을 집계하는 순수 로직. UI 와 떼어 두어 테스트가 가능하게 한다.
/// </summary>
public static partial class AutoFixReport
{
    /// <summary>표시 제목 ↔ 조치 종류. 호출한 쪽이 제목·본문을 넘긴다.</summary>
    public enum Kind
    {
        None,
        /// <summary>자동 복구 완료.</summary>
        Done,
        /// <summary>자동 복구 실패.</summary>
        Failed,
        /// <summary>모의 — 실제로는 조치하지 않았다.</summary>
        DryRun,
        /// <summary>안전을 위해 자동 조치를 멈춤 — 사람 확인 필요.</summary>
        Stopped,
        /// <summary>반복 발생 — 원인 확인 필요.</summary>
        Recurring,
        /// <summary>조치 대상 아님(꺼진 방화벽 등).</summary>
        Skipped,
        /// <summary>유지보수 시간대에 미뤘던 조치를 이어서 수행했다.</summary>
        Maintenance,
        /// <summary>유지보수 시간대 조치를 시도했으나 조건에 막혔다.</summary>
        MaintenanceBlocked,
        /// <summary>관리자 승인 후 수행했다.</summary>
        Approved,
        /// <summary>신뢰 항목이 자동으로 조치했다.</summary>
        Trusted,
        /// <summary>신뢰 자동 켬.</summary>
        TrustOn,
        /// <summary>신뢰 자동 해제.</summary>
        TrustOff,
        /// <summary>신뢰 자동 초기화.</summary>
        TrustReset,
    }

    /// <summary>
    /// Classify matches these titles exactly with ordinal comparison, so changing one changes which
    /// alerts are recognised.
    /// </summary>
    public const string ApprovedTitle = "승인 조치 결과";
    public const string TrustedTitle = "신뢰 자동 조치 결과";
    public const string TrustOnTitle = "신뢰 자동 켬";
    public const string TrustOffTitle = "신뢰 자동 해제";
    public const string TrustResetTitle = "신뢰 자동 초기화";

    /// <summary>"해결 확인" — 결과 문장의 맺음말과 판별에 쓰는 한 곳(복구 내용 문자열과 맞춘다).</summary>
    public const string ResolvedWord = "해결 확인";

    /// <summary>"해결 안 됨" — 같은 문장에서 <see cref="ResolvedWord"/>의 반대.</summary>
    public const string UnresolvedWord = "해결 안 됨";

    /// <summary>1행: 작업자 PC. 개수들은 조치 건 수, Last/LastText 는 가장 최근 건.</summary>
    public sealed record PcRow(string Pc, int Done, int Failed, int DryRun,
        int Stopped, int Recurring, int Skipped, int Maintenance,
        DateTime? Last, string LastText, int Approved = 0, int Trusted = 0,
        IReadOnlyList<string>? TrustList = null)
    {
        /// <summary>사람이 봐 줘야 하는 건 — 실패·멈춤·반복·건너뜀.</summary>
        public int Attention => Failed + Stopped + Recurring + Skipped;
        /// <summary>사람 손을 태운 건을 뺀 순수 자동 조치(완료+실패+유지보수+신뢰).</summary>
        public int AutoRuns => Done + Failed + Maintenance + Trusted;
        /// <summary>자동 처리율(%) = 자동 시도 ÷ (자동 시도 + 승인 수행) × 100 — 분모가 없으면 없음(null).</summary>
        public double? AutoRate => AutoRuns + Approved == 0 ? null
            : 100.0 * AutoRuns / (AutoRuns + Approved);
    }

    /// <summary>2행: 조치 종류. Done 은 완료 건수, Failed 는 실패 건수.</summary>
    public sealed record ActionRow(string Action, int Done, int Failed, int Pcs,
        int Approved = 0, int Auto = 0);

    /// <summary>
    /// 알림 목록(시각·제목·본문)을 PC별·조치별로 집계한다.
    /// </summary>
    public static (List<PcRow> Per, List<ActionRow> Act) Summarize(
        IEnumerable<(string Pc, DateTime At, string Title, string Text)> alerts)
    {
        // Titles that Classify does not recognise become None and are dropped before either table
        // is built.
        var items = alerts.Select(a => (a.Pc, a.At, a.Title, a.Text, Kind: Classify(a.Title, a.Text)))
                          .Where(a => a.Kind != Kind.None).ToList();
        var per = items.GroupBy(a => a.Pc).Select(g =>
        {
            // First cannot throw because every group has at least one item.
            var last = g.OrderByDescending(a => a.At).First();
            // 마지막 결과는 신뢰 켬·해제·초기화 기록을 뺀 가장 최근 건 — 없으면 전체에서 가장 최근 건.
            var lastResult = g.Where(a => a.Kind is not (Kind.TrustOn or Kind.TrustOff or Kind.TrustReset))
                              .OrderByDescending(a => a.At).FirstOrDefault();
            // When a PC has only trust on/off/reset records, FirstOrDefault returns the default
            // tuple, whose Pc is null, and the newest record overall is shown instead.
            var shown = lastResult.Pc is null ? last : lastResult;
            // MaintenanceBlocked is counted in the Failed column, but DryRun stays in its own
            // column.
            return new PcRow(g.Key,
                Kinds(g, Kind.Done), Kinds(g, Kind.Failed, Kind.MaintenanceBlocked), Kinds(g, Kind.DryRun),
                Kinds(g, Kind.Stopped), Kinds(g, Kind.Recurring), Kinds(g, Kind.Skipped),
                Kinds(g, Kind.Maintenance),
                shown.At, shown.Title + " — " + shown.Text,
                Kinds(g, Kind.Approved), Kinds(g, Kind.Trusted),
                TrustState(g.Where(a => a.Kind is Kind.TrustOn or Kind.TrustOff or Kind.TrustReset)
                    .Select(a => (a.At, a.Kind, a.Text))));
        }).OrderByDescending(r => r.Attention).ThenBy(r => r.Pc, StringComparer.Ordinal).ToList();

        // Only these five kinds reach the action table, so DryRun, Stopped and MaintenanceBlocked
        // never appear there. Done counts every item that is not an unresolved failure, so
        // Maintenance and resolved Approved or Trusted items count as done. Auto counts everything
        // except Approved, including failures.
        var act = items.Where(a => a.Kind is Kind.Done or Kind.Failed or Kind.Maintenance or Kind.Approved or Kind.Trusted)
            .GroupBy(a => Action(a.Text)).Select(g => new ActionRow(g.Key,
                g.Count(a => !UnresolvedFailure(a.Kind, a.Text)),
                g.Count(a => UnresolvedFailure(a.Kind, a.Text)),
                g.Select(a => a.Pc).Distinct().Count(),
                g.Count(a => a.Kind == Kind.Approved),
                g.Count(a => a.Kind != Kind.Approved)))
            .OrderByDescending(r => r.Done + r.Failed).ToList();
        return (per, act);

        // The params list lets one column merge several kinds.
        static int Kinds(IEnumerable<(string Pc, DateTime At, string Title, string Text, Kind Kind)> g, params Kind[] k)
            => g.Count(a => k.Contains(a.Kind));
    }

    /// <summary>제목+본문 → 종류. 유지보수 시간대 제목은 본문이 "(모의"로 시작하면 모의로 본다.</summary>
    public static Kind Classify(string title, string text) => title switch
    {
        "자동 복구 완료" => Kind.Done,
        "자동 복구 실패" => Kind.Failed,
        "자동 복구 (모의)" => Kind.DryRun,
        "사람 확인 필요" => Kind.Stopped,
        "반복되는 문제 — 원인 확인 필요" => Kind.Recurring,
        "방화벽 꺼짐 (자동으로 켜지 않음)" => Kind.Skipped,
        "유지보수 시간대 자동 조치" => text.StartsWith("(모의", StringComparison.Ordinal)
            ? Kind.DryRun : Kind.Maintenance,
        "유지보수 자동 조치 못 함" => Kind.MaintenanceBlocked,
        ApprovedTitle => Kind.Approved,
        TrustedTitle => Kind.Trusted,
        TrustOnTitle => Kind.TrustOn,
        TrustOffTitle => Kind.TrustOff,
        TrustResetTitle => Kind.TrustReset,
        _ => Kind.None,
    };

    /// <summary>
    /// 실패로 셀 건 — 자동 복구 실패이거나, 승인·신뢰 조치 결과의 본문에 "해결 안 됨"이 든 건.
    /// </summary>
    internal static bool UnresolvedFailure(Kind k, string text)
        => k == Kind.Failed || ((k is Kind.Approved or Kind.Trusted) && text.Contains(UnresolvedWord, StringComparison.Ordinal));

    /// <summary>본문에서 조치명("재시작: …" → "재시작", "(모의: 기록만) " 접두는 뺀다). 못 찾으면 "기타".</summary>
    public static string Action(string text)
    {
        const string dryPrefix = "(모의: 기록만) ";
        // The dry-run prefix must be stripped before the colon search, because the prefix contains
        // a colon itself; otherwise every dry-run text would yield "(모의" as its action.
        var s = text.StartsWith(dryPrefix, StringComparison.Ordinal) ? text[dryPrefix.Length..] : text;
        var i = s.IndexOf(':');
        // Only a colon at index 1 to 60 counts, so "재시작: 서비스" gives "재시작", while a leading colon,
        // a colon after 60 characters, or no colon gives "기타".
        return i is > 0 and <= 60 ? s[..i].Trim() : "기타";
    }

    /// <summary>
    /// 신뢰 자동 켬·해제·초기화 기록을 시각 순으로 되짚어 지금 신뢰 자동인 조치 이름 목록을 만든다.
    /// 본문은 ", " 로 이은 조치 이름이다 (초기화 본문은 직전 목록이라 보지 않는다). 기록이 하나도 없으면 null.
    /// </summary>
    private static IReadOnlyList<string>? TrustState(IEnumerable<(DateTime At, Kind Kind, string Text)> events)
    {
        List<string>? now = null;
        foreach (var e in events.OrderBy(x => x.At))
        {
            now ??= new List<string>();
            var names = e.Text.Split(new[] { ", " }, StringSplitOptions.RemoveEmptyEntries).Select(n => n.Trim()).Where(n => n.Length > 0);
            switch (e.Kind)
            {
                case Kind.TrustOn: now.AddRange(names.Where(n => !now.Contains(n))); break;
                case Kind.TrustOff: now.RemoveAll(n => names.Contains(n)); break;
                case Kind.TrustReset: now.Clear(); break;
            }
        }
        return now;
    }

    /// <summary>
    /// 목록 본문 한 줄 — "조치: 해결 확인" 또는 "조치: 해결 안 됨".
    /// </summary>
    public static string ResultText(string action, bool resolved)
        => action + ": " + (resolved ? ResolvedWord : UnresolvedWord);
}
