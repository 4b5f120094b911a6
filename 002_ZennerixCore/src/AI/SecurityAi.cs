using System.Text.Json;

namespace Zennerix.Core.AI
{
    /// <summary>
    /// <para>규칙별 출발점 신뢰도 C0와 사람이 닫은 사건에서 얻은 관찰 Real·Total.</para>
    /// <para>신뢰도는 출발점과 실제 관찰을 섞어 계산한다. 관찰이 쌓일수록
    /// 출발점에서 실제 관찰로 저절로 옮겨 간다.</para>
    /// </summary>
    public sealed record RuleStat(string RuleId, double C0, int Real, int Total)
    {
        /// <summary>
        /// With no observations C equals C0. For example, Real 3, Total 5, C0 0.50 gives (3 + 5)/(5
        /// + 10) = 0.533.
        /// </summary>
        public double C => AiMath.Confidence(Real, Total, C0, 10);
        public string Basis => $"c = ({Real} + {C0:0.00}×10)/({Total} + 10) = {C:0.000}";
    }

    /// <summary>
    /// <para>보안 탐지 → 경고 → (승인) → 조치 → (되돌림).</para>
    /// <para>신호를 사건으로 묶고, 위험도로 단계를 정하고, 이미 본 신호를 거르고,
    /// 사람이 닫은 사건으로 규칙 신뢰도를 학습한다.</para>
    /// </summary>
    public static class SecurityAi
    {
        /// <summary>
        /// 상시 규칙 신호가 같은 근거로 다시 잡히지 않게 하는 간격. 1시간.
        /// </summary>
        public static readonly TimeSpan RepeatWindow = TimeSpan.FromHours(1);

        /// <summary>
        /// 오탐으로 판단한 신호가 같은 근거로 다시 나오는 것을 막는 기간. 30일.
        /// </summary>
        public static readonly TimeSpan SafeMemory = TimeSpan.FromDays(30);

        /// <summary>
        /// 상시 규칙 — 정상 문서에도 나타나므로 반복과 오탐 판단을 기억해 거른다.
        /// </summary>
        public static readonly IReadOnlySet<string> QuietRules = new HashSet<string>(StringComparer.Ordinal) { "ps-encoded" };

        /// <summary>
        /// <para>위험도로 단계를 고른다. 0.3·0.6·0.85.</para>
        /// <para>0.85부터 위험. 사람은 개별 점수보다 단계를 본다.</para>
        /// </summary>
        public static SecLevel LevelOf(double r) => r >= 0.85 ? SecLevel.위험 : r >= 0.6 ? SecLevel.경고 : r >= 0.3 ? SecLevel.주의 : SecLevel.정보;

        /// <summary>단계별 알림 대상: 알림을 보낼지, 휴대폰으로도 알릴지.</summary>
        public static (bool Notify, bool Phone) Audience(SecLevel l) =>
            (l >= SecLevel.주의, l >= SecLevel.경고);

        /// <summary>
        /// 사람 응답을 기다리는 시간.
        /// 위험 30분, 경고 4시간, 그 밖에는 24시간.
        /// </summary>
        public static TimeSpan Wait(SecLevel l) => l switch
        { SecLevel.위험 => TimeSpan.FromMinutes(30), SecLevel.경고 => TimeSpan.FromHours(4), _ => TimeSpan.FromHours(24) };

        /// <summary>
        /// 신호를 사건으로 묶는다. 같은 기기에서 간격 안에 이어 나온 신호는 한 사건 —
        /// 실제 공격은 프로세스·네트워크·파일이 같은 몇 분 안에 나오기 때문.
        /// 간격을 둔 재발은 같은 근거라도 새 사건이다.
        /// </summary>
        public static List<SecurityIncident> Correlate(string deviceId,
            IEnumerable<SecuritySignal> signals, TimeSpan? window = null)
        {
            var w = window ?? TimeSpan.FromHours(1);
            var incidents = new List<SecurityIncident>();
            SecurityIncident? cur = null;
            var last = DateTime.MinValue;
            foreach (var s in signals.OrderBy(s => s.Utc))
            {
                // The gap is measured from the previous signal, not the first. With a 1 h window,
                // signals at 0:00, 0:50 and 1:40 form one incident.
                if (cur is null || s.Utc - last > w)
                {
                    cur = new SecurityIncident { DeviceId = deviceId };
                    incidents.Add(cur);
                }
                cur.Signals.Add(s);
                last = s.Utc;
            }
            // Empty input gives an empty list.
            return incidents;
        }

        /// <summary>
        /// 이미 받은 신호를 다시 잡지 않게 거른다. 스캔은 누적되는 로그를 매번
        /// 전체 재검토하기 때문에, 거르지 않으면 이미 처리한 일이 "새 사건"으로 다시 뜬다.
        ///
        /// 한 번 받은 것(같은 규칙·근거·초)은 다시 잡히지 않는다.
        ///
        /// 상시 규칙의 신호는 간격 안의 반복을 거르고, 오탐으로 판단한 것은 기억 기간 동안
        /// 다시 나오지 않는다. 기간이 지나면 다시 잡는다.
        /// </summary>
        public static List<SecuritySignal> NewOnly(IEnumerable<SecuritySignal> signals,
            IEnumerable<SecurityIncident> existing, DateTime nowUtc, TimeSpan? window = null)
        {
            // Exact duplicates are remembered without limit by default. With a given window,
            // older signals can pass again as new.
            var w = window ?? TimeSpan.MaxValue;
            // The key is cut to whole seconds, so equal rule and evidence within the same second
            // count once.
            var seen = new HashSet<(string, string, long)>(existing
                .SelectMany(i => i.Signals)
                .Where(s => nowUtc - s.Utc <= w)
                .Select(s => (s.RuleId, s.Evidence, s.Utc.Ticks / TimeSpan.TicksPerSecond)));
            var incidents = existing.ToList();
            // 닫힌 사건도 기억에서 지우지 않는다 — 오탐으로 닫은 뒤에도 판단이 계속 먹힌다.
            var recent = incidents.SelectMany(i => i.Signals)
                .Where(s => QuietRules.Contains(s.RuleId) && nowUtc - s.Utc <= RepeatWindow)
                .Select(s => (s.RuleId, s.Evidence)).ToHashSet();
            // Only an explicit false-positive verdict counts here. Incidents with no verdict do
            // not.
            var judgedSafe = incidents.Where(i => i.FalsePositive == true)
                .SelectMany(i => i.Signals)
                .Where(s => QuietRules.Contains(s.RuleId) && nowUtc - s.Utc <= SafeMemory)
                .Select(s => (s.RuleId, s.Evidence)).ToHashSet();
            // The Add calls both test and record, so duplicates inside this batch are dropped too.
            // Since && binds tighter than ||, a quiet signal judged safe never reaches recent.Add.
            return signals.Where(s => seen.Add((s.RuleId, s.Evidence, s.Utc.Ticks / TimeSpan.TicksPerSecond))
                && (!QuietRules.Contains(s.RuleId) || !judgedSafe.Contains((s.RuleId, s.Evidence)) && recent.Add((s.RuleId, s.Evidence)))).ToList();
        }

        /// <summary>
        /// 측정 — 공격 시작부터 사건 생성까지. 신호의 가장 이른 시각이 근거다
        /// (마지막 신호 시각은 공격 시작이 아니라 "마지막으로 본 시각"이다).
        /// </summary>
        public static double DetectionDelaySeconds(SecurityIncident i, DateTime createdUtc) =>
            i.Signals.Count == 0 ? 0 : Math.Max(0, (createdUtc - i.Signals.Min(s => s.Utc)).TotalSeconds);

        /// <summary>
        /// <para>사람이 판단을 남긴 사건으로 규칙 기억을 학습한다. 참=실제 위협, 거짓=그 규칙이
        /// 이 근거로 오탐. Total은 결코 줄이지 않는다. 판단이 없는 사건은 배우지 않는다.</para>
        /// </summary>
        public static Dictionary<string, RuleStat> Learn(Dictionary<string, RuleStat> stats, IEnumerable<SecurityIncident> closed)
        {
            var d = new Dictionary<string, RuleStat>(stats);
            // Each rule counts once per incident, however many of its signals the incident holds.
            foreach (var inc in closed.Where(i => i.FalsePositive != null))
                foreach (var id in inc.Signals.Select(s => s.RuleId).Distinct())
                {
                    // A rule with no stats yet starts from C0 = 0.5.
                    var b = d.TryGetValue(id, out var v) ? v : new RuleStat(id, 0.5, 0, 0);
                    d[id] = b with { Real = b.Real + (inc.FalsePositive == false ? 1 : 0), Total = b.Total + 1 };
                }
            return d;
        }
    }
}
