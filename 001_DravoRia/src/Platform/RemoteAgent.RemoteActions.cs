using Zennerix.Core.Backup;
using Zennerix.Core.Changes;
using Zennerix.Core.Monitoring;
using Zennerix.Core.Planning;
using Zennerix.Core.Reporting;
using Zennerix.Core.Remediation;
using Zennerix.Core.AI;
using Zennerix.Core.Remote;
using Zennerix.Core.Replacement;
using Zennerix.Core.Safety;

namespace DravoRia.Platform;

public static partial class RemoteAgent
{
    private const string SafetyLockMessage = "v0.14.6 안전 잠금: 원격 변경 작업은 비활성화되어 있습니다 (읽기 전용 시험판)";

    /// <summary>
    /// 1 while a consent prompt is open, 0 otherwise. It is set with Interlocked.Exchange and
    /// cleared in a finally block, so at most one prompt runs at once.
    /// </summary>
    private static int _asking;

    private static async Task<List<ActionResult>> HandleActionsAsync(
        AgentPaths paths, IClock clock, RemoteState st, string file, List<string>? actions, CancellationToken ct)
    {
        var done = new List<ActionResult>();
        if (actions is null || actions.Count == 0) return done;
        var exec = new ChangeExecutor(new CsvChangeLog(paths.ChangeLogFile, clock), false, null);
        var trusted = ActionPolicy.TrustedKeys(st.TrustedSigners, st.SignerKeys);
        // At most 10 actions are handled per call. Any beyond that are ignored in this call.
        foreach (var b64 in actions.Take(10))
        {
            SignedAction? sa = null;
            // Malformed JSON leaves sa null. It is then rejected as "형식 오류" under the label "?".
            try { sa = System.Text.Json.JsonSerializer.Deserialize<SignedAction>(b64, RemoteProtocol.Json); }
            catch (System.Text.Json.JsonException) { }
            var verdict = sa is null
                ? new ActionPolicy.Verdict(null, "형식 오류")
                : ActionPolicy.Check(sa, st.DeviceId, trusted, st.SeenActions, clock.Now.ToUniversalTime());
            var label = verdict.Payload?.Id ?? "?";
            var p = verdict.Payload;
            // sa is non-null here whenever a payload exists, because the payload comes from
            // Check(sa, …).
            var what = p is null ? "알 수 없음" : $"{ActionKinds.Korean(p.Kind)} ({p.Summary}, 요청 {p.IssuedBy}, 서명자 {sa!.Signer[..8]})";
            if (verdict.Error is not null)
            {
                exec.Note("원격 조치 거부: " + what, verdict.Error);
                var r = new ActionResult(label, "거부", verdict.Error, clock.Now);
                done.Add(r); st.PendingResults.Add(r);
                continue;
            }
            // The ID is marked seen before anything runs, so a replayed copy is refused even if
            // execution fails.
            st.SeenActions.Add(label);
            // Keeps only the newest 500 IDs. With 503 entries, the first 3 are removed.
            if (st.SeenActions.Count > 500) st.SeenActions.RemoveRange(0, st.SeenActions.Count - 500);
            var payload = verdict.Payload!;
            // The safety-lock check comes after marking the action seen, so a blocked action is
            // not accepted again later.
            if (RemoteSafetyLock.IsBlocked(payload.Kind))
            {
                var blocked = new ActionResult(payload.Id, "거부", SafetyLockMessage, clock.Now);
                exec.Note("원격 조치 안전 잠금: " + what, SafetyLockMessage);
                done.Add(blocked);
                st.PendingResults.Add(blocked);
                st.Save(file);
                continue;
            }
            // A consent action is saved as pending and not run now. ProcessConsentsAsync picks it
            // up later.
            if (Consent.Needed(payload))
            {
                // 영향이 큰 수정은 바로 실행하지 않고 PC 사용자에게 묻는다(승인/거부/미루기).
                // 결과는 다음 보고로 서버에 올라간다.
                var pc = Consent.Begin(payload, clock.Now.ToUniversalTime());
                st.Consents.Add(pc);
                exec.Note("원격 조치 받음: " + what, $"사용자 승인 대기 ({pc.Deadline.ToLocalTime():HH:mm}까지)");
                done.Add(new ActionResult(payload.Id, "승인 대기", $"PC 사용자 승인 대기 ({pc.Deadline.ToLocalTime():MM-dd HH:mm}까지 응답 없으면 실행 안 함)", clock.Now));
                st.PendingResults.Add(done[^1]);
                st.Save(file);
                continue;
            }
            st.Save(file); // 먼저 저장 = 재시작 시 같은 조치를 두 번 실행하지 않음
            exec.Note("원격 조치 받음: " + what, Consent.Skipped(payload) ? "실행 시작 (관리자가 사용자 승인 생략)" : "실행 시작");
            UserNotifier.Show("Zennerix: 원격 " + ActionKinds.Korean(payload.Kind),
                $"관리자({payload.IssuedBy})가 이 PC에 원격 {ActionKinds.Korean(payload.Kind)}을(를) 시작합니다."
                + (Consent.Skipped(payload) ? " (긴급 — 승인 생략)" : "") + $"\n{payload.Summary}", 30);
            // The result is appended and saved only after the action returns. The action itself
            // was already marked seen by the save above.
            var r2 = await RunActionAsync(payload, paths, clock, st, exec, ct).ConfigureAwait(false);
            exec.Note("원격 조치 결과: " + what, r2.Status + ": " + r2.Message);
            done.Add(r2); st.PendingResults.Add(r2);
            st.Save(file);
        }
        return done;
    }

    /// <summary>진행 상황 파일을 남기며 조치를 실행한다. 진행 창을 띄우지 못하면 끝난 뒤 알림만 보인다.</summary>
    private static async Task<ActionResult> RunActionAsync(
        ActionPayload p, AgentPaths paths, IClock clock, RemoteState st, IChangeExecutor exec, CancellationToken ct)
    {
        var pf = RemoteProgress.FileIn(paths.BaseDir);
        var prog = new RemoteProgress
        {
            Id = p.Id, Kind = p.Kind, Title = ActionKinds.Korean(p.Kind),
            From = RemoteProgress.HostOf(st.ServerUrl),
            Started = clock.Now, Updated = clock.Now, Step = "시작"
        };
        // Progress-file write errors are swallowed so they can never fail the action.
        void SaveProgress()
        {
            try { prog.Updated = clock.Now; prog.Save(pf); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        SaveProgress();
        // No viewer is launched for blocked kinds. shown then stays false, so the completion
        // notice below is used instead.
        var shown = !RemoteSafetyLock.IsBlocked(p.Kind) && UserSession.LaunchViewer("remote-progress");
        var last = DateTime.MinValue;
        ActionResult result;
        try
        {
            result = await ExecuteAsync(p, paths, clock, st, exec, ct, (pct, step) =>
            {
                // The percentage never goes backwards, even if a step reports a lower value.
                prog.Percent = Math.Max(prog.Percent, RemoteProgress.Clamp(pct));
                prog.Step = step;
                // 너무 잦은 저장은 건너뛰되 100% 는 항상 남긴다.
                if ((clock.Now - last).TotalMilliseconds < 500 && pct != 100) return;
                // Saves are at least 500 ms apart. last starts at MinValue, so the first update
                // always saves. With updates at 0, 200 and 600 ms, the one at 200 ms is skipped.
                last = clock.Now;
                SaveProgress();
            }).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            result = new ActionResult(p.Id, "실패", ex.Message, clock.Now);
        }
        // Any status outside these three is shown as "완료".
        prog.State = result.Status is "완료" or "실패" or "거부" ? result.Status : "완료";
        // Keeps at most 160 characters, then adds an ellipsis.
        prog.Result = result.Message.Length > 160 ? result.Message[..160] + "…" : result.Message;
        // Only a completed action is forced to 100%. Failures keep the last reported percentage.
        if (prog.State == "완료") prog.Percent = 100;
        prog.Step = "끝";
        SaveProgress();
        // This notice appears only when no progress viewer was opened.
        if (!shown)
            UserNotifier.Show("Zennerix: 원격 " + ActionKinds.Korean(p.Kind) + " " + result.Status, result.Message, 30);
        return result;
    }

    /// <summary>대기 중인 승인 요청을 정리(만료/무응답)하고, 물어볼 것이 있으면 백그라운드에서 사용자에게 묻는다.</summary>
    public static async Task ProcessConsentsAsync(AgentPaths paths, IClock clock, CancellationToken ct)
    {
        // Returns early without taking the lock while a prompt is already open.
        if (Volatile.Read(ref _asking) == 1) return;
        var file = StateFile(paths);
        PendingConsent? ask = null;
        var changed = false;
        await TickLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var st = RemoteState.Load(file);
            if (st is null || st.Consents.Count == 0) return;
            var now = clock.Now.ToUniversalTime();
            var exec = new ChangeExecutor(new CsvChangeLog(paths.ChangeLogFile, clock), false, null);
            // Iterates over a copy because expired and timed-out entries are removed inside the
            // loop.
            foreach (var pc in st.Consents.ToList())
            {
                switch (Consent.Decide(pc, now, UserNotifier.UserPresent()))
                {
                    case Consent.Step.Expired:
                        st.Consents.Remove(pc);
                        st.PendingResults.Add(new ActionResult(pc.Payload.Id, "만료", "서명 유효 시간이 지나 실행하지 않음", clock.Now));
                        exec.Note("원격 조치 만료: " + pc.Payload.Summary, "실행하지 않음");
                        changed = true;
                        break;
                    case Consent.Step.TimedOut:
                        st.Consents.Remove(pc);
                        st.PendingResults.Add(new ActionResult(pc.Payload.Id, "응답 없음",
                            $"{pc.Deadline.ToLocalTime():HH:mm}까지 PC 사용자 응답이 없어 실행하지 않음", clock.Now));
                        exec.Note("원격 조치 응답 없음: " + pc.Payload.Summary, "실행하지 않음");
                        changed = true;
                        break;
                    case Consent.Step.Ask:
                        // Only the first consent that needs asking is asked per call. Others wait
                        // for later calls.
                        ask ??= pc;
                        break;
                }
            }
            if (changed) st.Save(file);
        }
        finally { TickLock.Release(); }

        // Runs after the lock is released, because TickAsync takes TickLock and SemaphoreSlim is
        // not reentrant.
        if (changed) await TickAsync(paths, clock, ct, true).ConfigureAwait(false);
        // Exchange claims the flag atomically. If another caller already holds it, this one
        // returns.
        if (ask is null || Interlocked.Exchange(ref _asking, 1) == 1) return;
        // Fire-and-forget, so the caller is not blocked while the user answers. Errors other than
        // cancellation are swallowed, and the flag is always reset.
        _ = Task.Run(async () =>
        {
            try { await AskAndHandleAsync(paths, clock, ask, ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException) { }
            finally { Volatile.Write(ref _asking, 0); }
        }, ct);
    }

    private static async Task AskAndHandleAsync(AgentPaths paths, IClock clock, PendingConsent c, CancellationToken ct)
    {
        // Blocked kinds are removed without asking the user and recorded as "거부".
        if (RemoteSafetyLock.IsBlocked(c.Payload.Kind))
        {
            var lockedFile = StateFile(paths);
            await TickLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                var locked = RemoteState.Load(lockedFile);
                var lockedConsent = locked?.Consents.FirstOrDefault(x => x.Payload.Id == c.Payload.Id);
                if (locked is null || lockedConsent is null) return;
                locked.Consents.Remove(lockedConsent);
                locked.PendingResults.Add(new ActionResult(c.Payload.Id, "거부", SafetyLockMessage, clock.Now));
                locked.Save(lockedFile);
            }
            finally { TickLock.Release(); }
            return;
        }

        // At most 3 deferrals. With Defers = 1, two remain. The defer choice is offered only while
        // any remain.
        var defersLeft = Consent.MaxDefers - c.Defers;
        var answer = UserNotifier.Ask("Zennerix — 원격 수정 승인 요청", Consent.Question(c.Payload, defersLeft),
            Consent.AskSeconds(c, clock.Now.ToUniversalTime()), defersLeft > 0);
        // If no user is present, nothing changes. The consent stays pending for a later call.
        if (answer == UserNotifier.Answer.NoUser) return;

        var file = StateFile(paths);
        await TickLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // 묻는 동안 상태가 바뀌었을 수 있으므로 잠금 안에서 다시 읽는다.
            var st = RemoteState.Load(file);
            var pc = st?.Consents.FirstOrDefault(x => x.Payload.Id == c.Payload.Id);
            if (st is null || pc is null) return;
            var exec = new ChangeExecutor(new CsvChangeLog(paths.ChangeLogFile, clock), false, null);
            var now = clock.Now.ToUniversalTime();
            ActionResult result;
            switch (answer)
            {
                // Approval is honoured only while the signature is still valid. Removing the
                // consent is saved before running, so a restart does not run it again.
                case UserNotifier.Answer.Yes when now <= pc.Payload.ExpiresAt:
                    st.Consents.Remove(pc);
                    st.Save(file);
                    exec.Note("원격 조치 사용자 승인: " + pc.Payload.Summary, "실행 시작");
                    result = await RunActionAsync(pc.Payload, paths, clock, st, exec, ct).ConfigureAwait(false);
                    result = result with { Message = "사용자 승인 후 실행 · " + result.Message };
                    break;
                case UserNotifier.Answer.Yes:
                    st.Consents.Remove(pc);
                    result = new ActionResult(pc.Payload.Id, "만료", "승인했지만 서명 유효 시간이 지나 실행하지 않음", clock.Now);
                    break;
                case UserNotifier.Answer.No:
                    st.Consents.Remove(pc);
                    result = new ActionResult(pc.Payload.Id, "사용자 거부", "PC 사용자가 거부함 (실행하지 않음)", clock.Now);
                    break;
                // If Consent.Defer refuses (for example when no deferrals are left), the answer
                // falls through to default and is treated as no response.
                case UserNotifier.Answer.Defer when Consent.Defer(pc, now):
                    result = new ActionResult(pc.Payload.Id, "승인 대기",
                        $"사용자가 미룸 → {pc.NextAsk.ToLocalTime():HH:mm}에 다시 묻기 (남은 미루기 {Consent.MaxDefers - pc.Defers}번)", clock.Now);
                    break;
                default:
                    st.Consents.Remove(pc);
                    result = new ActionResult(pc.Payload.Id, "응답 없음", "PC 사용자 응답이 없어 실행하지 않음", clock.Now);
                    break;
            }
            exec.Note("원격 조치 사용자 응답: " + pc.Payload.Summary, result.Status + ": " + result.Message);
            st.PendingResults.Add(result);
            st.Save(file);
        }
        finally { TickLock.Release(); }

        // The report is sent after the lock is released, for the same reentrancy reason as in
        // ProcessConsentsAsync.
        await TickAsync(paths, clock, ct, true).ConfigureAwait(false);
    }

    private static async Task<ActionResult> ExecuteAsync(
        ActionPayload p, AgentPaths paths, IClock clock, RemoteState st, IChangeExecutor exec, CancellationToken ct,
        Action<int?, string>? progress = null)
    {
        ActionResult R(string status, string msg) => new(p.Id, status, msg, clock.Now);
        // The safety lock is checked again here, since this method is also reached from the
        // consent path.
        if (RemoteSafetyLock.IsBlocked(p.Kind)) return R("거부", SafetyLockMessage);
        switch (p.Kind)
        {
            case "scan":
            {
                var outcome = await new AgentEngine(paths, clock, false, _ => { }) { Progress = progress }.DiagnoseAsync(ct).ConfigureAwait(false);
                var (session, coverage, hardware) = Commands.AutoRate(paths, outcome.Results);
                return R("완료", Zennerix.Core.Remote.RemoteResultGuide.ScanMessage(outcome.Results, session, coverage, hardware));
            }
            case "apply-plan":
            {
                var plan = PlanStore.Load(paths.PlanFile);
                if (plan is null || plan.Items.Count == 0) return R("실패", "대기 중인 수정 계획이 없습니다");
                // The approved plan is identified by its Created value. Any newer plan makes the
                // request be refused.
                if (plan.Created != p.Args["plan"]) return R("거부", $"수정 계획이 바뀌었습니다 (승인한 계획 {p.Args["plan"]}, 지금 {plan.Created}). 콘솔에서 다시 요청하세요");
                // Unparseable numbers become -1 and duplicates are dropped. "1,2,x" gives [1,2,-1]
                // and is refused.
                var nums = p.Args["items"].Split(',').Select(x => int.TryParse(x, out var n) ? n : -1).Distinct().ToList();
                if (nums.Contains(-1)) return R("거부", "번호 형식 오류");
                var unknown = nums.Where(n => plan.Items.All(i => i.No != n)).ToList();  // 없는 번호는 Apply 가 건너뛰어 성공으로 보임(false-success)
                if (unknown.Count > 0) return R("거부", "계획에 없는 번호: " + string.Join(",", unknown));
                var eng = new AgentEngine(paths, clock, false, _ => { }) { By = "원격(관리자)" };
                var ar = await eng.ApplyAsync(plan, nums, ct, false).ConfigureAwait(false);
                if (ar.Blocked is not null) return R("실패", ar.Blocked);
                var applied = string.Join(", ", ar.Plan.Items.Where(i => nums.Contains(i.No)).Select(i => $"{i.No}번 {i.Status}"));
                return R("완료", applied + (ar.NeedReboot ? " · 재부팅 필요 (Zennerix는 재부팅하지 않음)" : ""));
            }
            case "autofix-policy":
            {
                var path = MonitorService.AutoFixFile(paths);
                var cfg = AutoFixConfig.Load(path);
                var desc = cfg.Describe();
                // Flag keys are read directly. FlagOr keys keep the current value when absent.
                // Only the exact text "true" counts as true.
                bool Flag(string k) => p.Args[k] == "true";
                bool FlagOr(string k, bool keep) => p.Args.TryGetValue(k, out var v) ? v == "true" : keep;
                var next = new AutoFixConfig
                {
                    Enabled = Flag("enabled"), DryRun = Flag("dryRun"), RestartServices = Flag("restartServices"),
                    CleanupLowDisk = Flag("cleanupLowDisk"), FlushDnsOnFailure = Flag("flushDnsOnFailure"),
                    ResetPrintQueue = Flag("resetPrintQueue"), SyncClock = FlagOr("syncClock", cfg.SyncClock),
                    UpdateDefenderSignature = FlagOr("updateDefenderSignature", cfg.UpdateDefenderSignature),
                    TurnOnFirewall = FlagOr("turnOnFirewall", cfg.TurnOnFirewall),
                    MaintenanceRepair = cfg.MaintenanceRepair, MaintenanceHours = cfg.MaintenanceHours,
                    LocalApproved = false
                };
                next.Save(path);
                exec.Note("자동 복구 설정 변경 (원격)", desc + " → " + next.Describe());
                return R("완료", next.Describe());
            }
            case "emergency-policy":
            {
                var emg = Path.Combine(paths.BaseDir, "emergency_policy.json");
                var emgDesc = LocalEmergency.Load(emg).Describe();
                var enable = p.Args["enabled"] == "true";
                // "경고" maps to 경고. Every other value maps to 위험.
                var floor = p.Args["level"] == "경고" ? SecLevel.경고 : SecLevel.위험;
                LocalEmergency next = new(enable, floor,
                    p.Args["allowed"].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
                    p.IssuedBy + " (원격 서명)", DateTime.UtcNow);
                next.Save(emg);
                exec.Note("긴급 자동 차단 설정 (원격)", emgDesc + " → " + next.Describe());
                return R("완료", next.Describe());
            }
            case "signer-add":
            {
                // Stored lowercase without duplicates. The list is persisted by the caller's save
                // after this result.
                var fp = p.Args["fingerprint"].ToLowerInvariant();
                if (!st.TrustedSigners.Contains(fp)) st.TrustedSigners.Add(fp);
                return R("완료", "서명자 추가: " + (p.Args.TryGetValue("name", out var n) ? n : "") + " " + fp[..16] + "…");
            }
            case "revert-change":
            {
                var id = p.Args["change"];
                var file = ChangeCenter.Read(paths);
                var change = file.Changes.FirstOrDefault(c => c.Id == id);
                if (change is null) return R("실패", "이 PC의 변경 기록에 없는 변경입니다");
                // Only changes that are still open can be reverted.
                if (!change.IsOpen) return R("거부", "이미 처리된 변경 (" + change.State + ")");
                var cc = new ChangeCenter(paths, clock, false, _ => { }) { By = "원격(관리자)" };
                var (reverts, rerr) = await cc.RevertAsync([id], false, ct).ConfigureAwait(false);
                if (rerr is not null) return R("실패", rerr);
                var rv = reverts.FirstOrDefault();
                // An empty revert list is reported as a failure.
                return rv is null ? R("실패", "되돌린 것이 없음") : R(rv.Ok ? "완료" : "실패", rv.Title + ": " + rv.Result);
            }
            case "app-install":
            {
                var cc = new ChangeCenter(paths, clock, false, _ => { }) { By = "원격(관리자)" };
                var r = await cc.InstallAppAsync(p.Args["id"], p.Args.TryGetValue("version", out var v) ? v : null, false, ct).ConfigureAwait(false);
                // Success is judged only by the "성공" prefix of the returned text.
                return R(r.StartsWith("성공", StringComparison.Ordinal) ? "완료" : "실패", p.Args["id"] + ": " + r);
            }
            case "symptom-check":
            {
                progress?.Invoke(10, "빠른 점검·원인 판정");
                var sc = new SymptomCenter(paths, clock, false, _ => { });
                var msg = await sc.RemoteAsync(p.Args, ct).ConfigureAwait(false);
                // A "실패" prefix marks failure. Any other text counts as completed.
                return R(msg.StartsWith("실패", StringComparison.Ordinal) ? "실패" : "완료", msg);
            }
            default:
                // Unknown kinds are always refused.
                return R("거부", "허용되지 않은 종류");
        }
    }
}
