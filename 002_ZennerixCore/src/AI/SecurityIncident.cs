using System.Text.Json.Serialization;

namespace Zennerix.Core.AI
{
    /// <summary>
    /// AI가 잡은 사건 한 건의 보안 문맥.
    ///
    /// 상태가 정직해야 한다: 탐지·알림·승인·완료·되돌림이 따로 있고,
    /// 준 적 없는 상태는 만들지 않는다. 알림을 보냈다고 해서 승인된 것처럼 표시하면
    /// 운영자가 잠든 사이 AI가 멋대로 조치한 줄로 보인다.
    /// </summary>
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public sealed class SecurityIncident
    {
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, and the Id keeps the first 12.
        /// </summary>
        public string Id { get; init; } = Guid.NewGuid().ToString("N")[..12];
        public string DeviceId { get; init; } = "";
        /// <summary>
        /// These lists have no setter, so the class-level Populate handling lets JSON fill the
        /// existing instances on load.
        /// </summary>
        public List<SecuritySignal> Signals { get; } = new();
        public List<SecAction> Proposed { get; } = new();
        public List<SecEvent> Log { get; } = new();

        /// <summary>
        /// The private setter keeps state changes inside the transition methods, while JsonInclude
        /// still lets a saved incident come back in the same state.
        /// </summary>
        [JsonInclude] public SecState State { get; private set; } = SecState.감지;
        [JsonInclude] public string? ApprovedBy { get; private set; }
        [JsonInclude] public DateTime? ExpiresUtc { get; private set; }
        /// <summary>거부/확인 때 사람이 붙인 표시. 판단 기억·오탐 학습에 쓴다.</summary>
        [JsonInclude] public bool? FalsePositive { get; private set; }

        /// <summary>탐지 강도. 규칙별 가장 강한 신호 하나씩으로 계산해야 신호가 많다고 힘이 세지지 않는다.</summary>
        public double Risk => AiMath.Risk(Signals.GroupBy(s => s.RuleId).Select(g => g.Max(x => x.Confidence)));
        public SecLevel Level => SecurityAi.LevelOf(Risk);

        /// <summary>
        /// Each rule contributes only its strongest signal. With two rules at 0.50 and 0.60 this
        /// reads (1−0.50)×(1−0.60) = 0.200, so R = 0.800.
        /// </summary>
        public string RiskBasis =>
            "R = 1 − Π(1 − cᵢ) = 1 − " +
            string.Join("×", Signals.GroupBy(s => s.RuleId).Select(g => $"(1−{g.Max(x => x.Confidence):0.00})")) +
            $" = {Risk:0.000}";

        // ── 전이 ────────────────────────────────────────────────────────
        private void To(SecState s, DateTime now, string by, string what)
        { State = s; Log.Add(new SecEvent(now, by, what)); }

        /// <summary>감지 → 알림. 응답 대기 만료를 정한다.</summary>
        public void Notify(DateTime now, TimeSpan wait)
        {
            Need(SecState.감지);
            // The deadline is set before the transition so the log line can show it.
            ExpiresUtc = now + wait;
            To(SecState.알림, now, "AI", $"{Level} 알림 · {RiskBasis} · 조치 {Proposed.Count}건 승인 요청 (만료 {ExpiresUtc:yyyy-MM-dd HH:mm}Z)");
        }

        /// <summary>
        /// 사람 승인. AI 자신은 승인자가 될 수 없다 — 조치를 제안한 쪽이 승인까지
        /// 하면 사람이 넣은 안전장치가 의미를 잃는다(AI는 승인권이 없다).
        /// 만료되면 승인이 아니라 만료로 기록한다.
        /// </summary>
        public void Approve(DateTime now, string by)
        {
            Need(SecState.알림);
            // A blank name is rejected, and "AI" is refused in any letter case.
            if (string.IsNullOrWhiteSpace(by) || by.Equals("AI", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("승인자는 사람이어야 함");
            // Approval is still allowed at exactly the deadline. Past it, the 만료 state and its log
            // entry are recorded before the throw, so they persist even though the call fails.
            if (now > ExpiresUtc) { To(SecState.만료, now, "AI", "승인 시간 만료 → 조치 안 함"); throw new InvalidOperationException("승인 만료"); }
            ApprovedBy = by;
            To(SecState.승인, now, by, "조치 승인");
        }

        /// <summary>
        /// 긴급 정책으로 승인. 사람이 미리 정해 둔 정책에 맞을 때만 승인한다.
        /// 승인자를 정책으로 남긴다 — 누가 무엇을 승인했는지가 항상 기록에 남아 있어야 한다.
        /// </summary>
        public void ApproveByPolicy(DateTime now, EmergencyPolicy p)
        {
            Need(SecState.알림);
            if (!EmergencyPolicies.Applies(p, this)) throw new InvalidOperationException("긴급 정책 적용 대상 아님");
            ApprovedBy = "긴급 정책 " + p.PolicyId;
            To(SecState.승인, now, ApprovedBy, $"관리자 사전 서명 정책으로 승인 ({p.MinLevel} 이상, {string.Join(",", p.Allowed)})");
        }

        /// <summary>
        /// 기기에 저장된 로컬 승인 정책으로 승인. 정책이 자동 실행을 허용하는 조치만 남기고,
        /// 나머지는 제안에서 빼고 사람 승인이 필요하다고 기록한다.
        /// </summary>
        public void ApproveByLocalPolicy(DateTime now, LocalEmergency p)
        {
            Need(SecState.알림);
            var auto = p.AutoActions(this);
            // This throws before anything is removed, so Proposed and State are unchanged when no
            // action qualifies.
            if (auto.Count == 0) throw new InvalidOperationException("긴급 자동 차단 대상 아님");
            // 사람 손을 거치는 조치는 이 승인에 끼우지 않는다 — 한 번의 승인이 모든 조치를 덮으면
            // 사람 손을 거치게 한 조치가 결국 사람 없이 나간다.
            foreach (var a in Proposed.Where(a => !auto.Contains(a)).ToList())
            { Proposed.Remove(a); Log.Add(new SecEvent(now, "AI", "자동 실행 대상 아님 (사람 승인 필요): " + a.Title)); }
            // By now Proposed holds only the auto-run actions, so this message and ExecuteAsync
            // cover just those.
            ApprovedBy = "긴급 자동 차단 (설정: " + p.SetBy + ")";
            To(SecState.승인, now, ApprovedBy,
               $"{p.MinLevel} 이상 자동 실행: {string.Join(", ", Proposed.Select(a => a.Title))}");
        }

        /// <summary>거부. falsePositive로 오탐 확인도 같이 받는다(학습 근거).</summary>
        public void Reject(DateTime now, string by, bool falsePositive)
        {
            Need(SecState.알림);
            FalsePositive = falsePositive;
            To(SecState.거부, now, by, falsePositive ? "오탐으로 표시" : "조치 거부(탐지는 맞음)");
        }

        /// <summary>응답 없음 → 조치 안 함. 알림은 남겨 두고 사람이 확인한다.</summary>
        public void Expire(DateTime now)
        {
            // In any other state, or before the deadline, this does nothing, so it can be called
            // repeatedly.
            if (State == SecState.알림 && now > ExpiresUtc)
                To(SecState.만료, now, "AI", "응답 없음 → 조치 안 함, 알림 유지");
        }

        /// <summary>
        /// 실행. 승인된 사건만 실행한다.
        /// 핵심 조치가 실패하면 앞서 끝난 것부터 되돌리고 조치실패로 둔다.
        /// 보조 조치의 실패는 기록하고 계속 진행한다.
        /// </summary>
        public async Task ExecuteAsync(ISecurityActionRunner runner, DateTime now)
        {
            Need(SecState.승인);
            // Only successful actions are tracked, so a rollback touches just those.
            var done = new List<SecAction>();
            int optionalFailed = 0;
            foreach (var a in Proposed)
            {
                // Actions run one at a time in Proposed order, and each is awaited before the next
                // starts.
                var (ok, msg) = await runner.RunAsync(a);
                Log.Add(new SecEvent(now, "Agent", a.Title + ": " + (ok ? "성공" : "실패") + " " + msg));
                if (ok) done.Add(a);
                else if (!a.Critical)
                {
                    // 보조 조치가 실패해도 핵심 조치는 이미 끝나 있다. 그 전체를 되돌리면
                    // 걷어낸 위험까지 다시 살아나므로, 실패는 남기되 완료로 진행한다.
                    optionalFailed++;
                    Log.Add(new SecEvent(now, "Agent", "보조 조치 실패 — 핵심 조치는 유지: " + a.Title));
                }
                else
                {
                    // Undo runs newest first. A failed revert is logged but does not stop the
                    // remaining ones.
                    foreach (var d in Enumerable.Reverse(done))
                    {
                        var (reverted, note) = await runner.RevertAsync(d);
                        Log.Add(new SecEvent(now, "Agent", $"되돌림 {d.RevertTitle}: {(reverted ? "성공" : "실패")} {note}"));
                    }
                    To(SecState.조치실패, now, "Agent", "핵심 조치 실패 → 앞선 조치 되돌림");
                    // Actions after the failed critical one never run.
                    return;
                }
            }
            To(SecState.조치완료, now, "Agent", optionalFailed == 0 ? "조치 완료"
                : $"조치 완료 (보조 조치 {optionalFailed}건 실패)");
        }

        /// <summary>조치 완료 후 사람이 되돌림. 되돌린 것도 기록한다.</summary>
        public async Task RevertAsync(ISecurityActionRunner runner, DateTime now, string by)
        {
            Need(SecState.조치완료);
            foreach (var a in Enumerable.Reverse(Proposed))
            {
                var (ok, msg) = await runner.RevertAsync(a);
                Log.Add(new SecEvent(now, by, $"되돌림 {a.RevertTitle}: {(ok ? "성공" : "실패")} {msg}"));
            }
            // An earlier verdict from Reject is kept. With none, undoing the actions counts as a
            // false positive.
            FalsePositive ??= true;
            To(SecState.되돌림, now, by, "사용자 요청으로 되돌림");
        }

        /// <summary>완료·되돌림·조치실패·거부·만료를 닫는다. 사람이 확인했다는 뜻.</summary>
        public void Close(DateTime now, string by, bool truePositive)
        {
            if (State is not (SecState.조치완료 or SecState.되돌림 or SecState.조치실패 or SecState.거부 or SecState.만료))
                throw new InvalidOperationException("종료할 수 없는 상태: " + State);
            // A verdict recorded earlier wins, and truePositive only fills an empty one. The log
            // text still follows truePositive.
            FalsePositive ??= !truePositive;
            To(SecState.종료, now, by, truePositive ? "실제 위협으로 확인" : "오탐으로 확인");
        }

        private void Need(SecState s)
        { if (State != s) throw new InvalidOperationException($"상태 {State} 에서는 할 수 없음 (필요: {s})"); }
    }
}
