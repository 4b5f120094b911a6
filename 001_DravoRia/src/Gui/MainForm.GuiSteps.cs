namespace DravoRia.Gui;

using Zennerix.Core.AI;
using Zennerix.Core.Simple;
using Zennerix.Core.Monitoring;
using Zennerix.Core.Planning;
using DravoRia.Platform;
using Zennerix.Core.Changes;
using Zennerix.Core.Knowledge;
using Zennerix.Core.Remediation;
using Zennerix.Core.Safety;

public sealed partial class MainForm : Form
{
    /// <summary>간편 모드 — 증상 묻기 단계. <paramref name="CauseId"/> 가 있으면 그 진단도 돌린다(진단+고치기).
    /// <paramref name="Kind"/>·<paramref name="Arg"/> 는 묻기 단계의 동작(이벤트/무응답/연락처/백업)이다.</summary>
    private sealed partial record SymptomStep(string Text, string CauseId, string Kind, object Arg);

    /// <summary>간편 모드(일반 사용자)가 물어보는 단계 — <see cref="Zennerix.Core.Simple.OneClickSession"/> 이 진행을 맡고,
    /// 이 클래스는 그 사이사이를 받기만 한다(업무 대화창을 따로 만들지 않고 Echo 의 AI 대화 칸을 그대로 씀).</summary>
    private sealed partial class GuiSteps : IOneClickSteps
    {
        public Task<int?> ApproveFixesAsync(CancellationToken ct)
        {
            var session = form.CurrentRemedy();
            _plan = session is null ? null : form.AutoPlan(session);
            // 조치 도우미 항목(인터넷/원격/USB 열기 — 열은 뒤 사용자가 항목별로 적용하기)은 확인 목록·요약에 넣는다.
            var helperItems = session is null ? [] : AutoCoverage.BatchTargets(session, form.BackupReady()).Where(i => i.Kind != RemedyKind.Auto).ToList();
            List<int> autoShown;
            List<int> highNos;
            if (_plan is not null) (autoShown, highNos) = OneClickPlan.Split(_plan.Items);
            else { autoShown = []; highNos = []; }
            // 위험도 '높음'(자동 실행 밖)은 간편 모드에서 하지 않음 — 화면에 보이지 않는다. 있으면 안내.
            if (highNos.Count > 0) ctx.Echo($"위험도 '높음' 조치 {highNos.Count}건은 간편 모드에서 하지 않습니다 → 전문가 모드 [점검·조치]");
            if (helperItems.Count > 0)
            {
                var fixRows = _plan is null ? [] : _plan.Items.Where(i => autoShown.Contains(i.No)).ToList();
                var labels = fixRows.Select(i => $"[수정] {i.Title}{(i.Reboot ? " (다시 시작 뒤 적용)" : "")} — {i.Reason}")
                    .Concat(helperItems.Select(i => $"[설정] {i.Item} → {SettingHelper.KindTitle(i.HelperKind)}{(AutoCoverage.NeedsRestart(i.HelperKind) ? " (다시 시작 뒤 적용)" : "")}"))
                    .ToList();
                // ★ 승인 창(확인창 자리) — 이건 뭔가를 고치는 화면이다. 일반 사용자한테도 ‘승인’으로만 고친다는 걸 보여 줬다.
                var ck = form.Invoke<List<int>?>(() => ChecklistDialog.Show(form, MainForm.AutoBatchTitle,
                    "아래를 Zennerix 가 차례로 고칩니다. 체크를 빼면 건너뜁니다. 바꾸기 전 값·복원 지점을 남기고 모두 기록합니다 (되돌리기 가능). PC 를 저절로 다시 시작하지 않습니다.\n업무에 중요한 파일·프로그램은 미리 백업하고, 목록을 확인한 뒤 승인하세요.",
                    labels, labels.Select(_ => true).ToList(), "체크한 것 고치기 (승인)", false, false));
                // Closing the checklist returns null, meaning cancelled. Neither _chosen nor
                // _helpers is set here.
                if (ck is null) return Task.FromResult<int?>(null);
                // The checklist indexes one list with the fix rows first and the helper rows after
                // them. An index below fixRows.Count is a plan number, and anything higher is
                // offset into helperItems. Keep this order the same as the labels, or picks map to
                // the wrong items.
                _chosen = ck.Where(k => k < fixRows.Count).Select(k => fixRows[k].No).ToList();
                _helpers = ck.Where(k => k >= fixRows.Count).Select(k => helperItems[k - fixRows.Count]).ToList();
                return Task.FromResult<int?>(_chosen.Count + _helpers.Count);
            }
            if (_plan is null || _plan.Items.Count == 0) return Task.FromResult<int?>(0);
            // Only high-risk items remain, so nothing is done.
            if (autoShown.Count == 0) return Task.FromResult<int?>(0); // 위험도 '높음'만 남음 — 간편 모드에서는 하지 않음
            // 신뢰 자동(최근 3번 모두 해결 확인한 조치 + 새 항목 0건) — 이때만 승인 창 없이 이때도 안내는 보여 준다(자동 진행을 숨기지 않음).
            var trust = FixTrust.Load(form._paths.LogDir);
            var trusted = _plan.Items.Where(i => autoShown.Contains(i.No)).ToList();
            // Trusted auto is reached only when there are no helper items, because that case
            // returns above. Every shown fix must be trusted. One untrusted key sends the whole
            // batch to the approval dialog.
            if (trusted.Count == autoShown.Count && trust.AllTrusted(trusted.Select(i => i.Key)))
            {
                _trusted = true;
                _chosen = trusted.Select(i => i.No).ToList();
                ctx.Echo("신뢰 자동: 이 PC 에서 최근 3번 모두 해결된 조치만 남아 승인 창 없이 진행합니다 → " +
                     string.Join(", ", trusted.Select(i => i.Title)));
                ctx.Echo("  (그만두려면 [도구] → 자동 조치 설정에서 '신뢰 자동 초기화')");
                return Task.FromResult<int?>(_chosen.Count);
            }
            // 버튼 UI 승인 화면(프롬프트 대신 열고 체크 + ‘체크한 것 고치기 (승인)’ — 버튼이 곧 승인).
            _chosen = form.Invoke<List<int>?>(() => SimpleFixDialog.Show(form, _plan, autoShown));
            // A null list (dialog closed) yields a null count.
            return Task.FromResult<int?>(_chosen?.Count);
        }

        public async Task<string?> ApplyFixesAsync(CancellationToken ct)
        {
            string helperNote = "";
            if (_helpers.Count > 0)                          // 조치 도우미 항목 — 별도 창이 아니라 같은 화면 영역에서 차례로(취소·끊기 가능)
            {
                var (okc, anyRestart) = await form.RunHelpersAsync(ctx, _helpers, SimpleApprover);
                helperNote = $" · 설정 {okc}/{_helpers.Count}건{(anyRestart ? " · 다시 시작 필요" : "")}";
                if (anyRestart) ctx.Echo("다시 시작해야 적용되는 설정이 있습니다. 작업을 저장하고 편할 때 PC 를 다시 시작하세요 (Zennerix 는 저절로 다시 시작하지 않음).");
            }
            // Helpers have already run above, so their note is kept even when no fixes were
            // chosen.
            if (_plan is null || _chosen is null || _chosen.Count == 0) return "수정 0건" + helperNote;
            var r = await form.Engine(ctx).ApplyAsync(_plan, _chosen, ct, true);
            // A blocked apply becomes an exception instead of a result line.
            if (r.Blocked is not null) throw new InvalidOperationException(r.Blocked);
            var session = form.CurrentRemedy();
            if (session is not null)                          // [조치] 와 같은 조치 기록 — ★ 보고서·점수·단계·되돌리기
            {
                Remedy.ApplyAutoResults(session, r.Plan, form._clock.Now, _trusted ? "자동 조치 (간편, 신뢰 자동 — 최근 3번 해결)" : "자동 조치 (간편, 승인 " + SimpleApprover + ")");
                // The remedy is saved before and after advancing, so the applied results are
                // stored even if AdvanceRemedy throws.
                form.SaveRemedy(session);
                form.AdvanceRemedy(ctx, session);
                form.SaveRemedy(session);
            }
            foreach (var row in r.Plan.Items.Where(i => _chosen.Contains(i.No)))
                ctx.Echo($"  {row.No}. {row.Title}: {row.Status}");
            if (r.NeedReboot) ctx.Echo("재부팅해야 적용되는 항목이 있습니다. 작업을 저장한 뒤 재부팅하고 다시 [점검하고 고치기]를 누르세요.");
            var done = r.Plan.Items.Where(i => _chosen.Contains(i.No)).ToList();
            var (_, skipped, _, note) = OneClickPlan.Tally(done.Select(i => i.Status));
            if (skipped > 0) ctx.Echo("건너뛴 조치는 이유(예: Windows 업데이트 설치 중)가 끝난 뒤 다시 [점검하고 고치기]를 누르면 다시 시도합니다.");
            return $"{done.Count}건: {note}{(r.NeedReboot ? " · 재부팅 필요" : "")}" + helperNote;
        }

        public async Task<int> RecheckAsync(CancellationToken ct)
        {
            // [확인] 과 같은 자리 — 이 PC 에서 본 것을 다시 세(시스템은 바꾸지 않음) 조치 기록을 해결/해제 — ★ 조치 전·후 점수를 이 PC 의 관찰로 새로 본다.
            var sess = form.CurrentRemedy() ?? throw new InvalidOperationException("조치 기록 없음");
            ctx.Echo("결과 확인 점검 중... (시스템은 바꾸지 않습니다)");
            var snap = await form.Engine(ctx).DiagnoseAsync(ct);
            // Only fix and helper items feed the trust judgement. Findings that were not acted on
            // never change trust.
            var acted = sess.Items.Where(i => i.Kind == RemedyKind.Auto || i.Helper).ToList();
            Remedy.Verify(sess, snap.Results, form._clock.Now);
            form.SaveRemedy(sess);
            ctx.Echo("■ " + Remedy.Conclusion(sess));
            form.AdvanceRemedy(ctx, sess);                 // ★ 해결됐으니 다음 단계
            form.SaveRemedy(sess);
            MainForm.EchoFinal(ctx, sess);
            Trust(acted);                                 // 신뢰 자동 — 체크한 건 이 PC 에서 실제로 해결됐는지 본다
            // ★ 자동 조치는 시간 단위(간격마다)로 돈다. 확인까지 누른 직후라 새 관찰이 떠 있어 곧바로 서버에 올린다(실패해도 조용히).
            if (FreeLicense.ServerManaged(form._paths))
                try { await RemoteAgent.TickAsync(form._paths, form._clock, ct); ctx.Echo("서버에 조치 결과를 보냈습니다"); }
                catch (Exception e) when (e is not OperationCanceledException) { ctx.Echo("서버로 보내지 못했습니다 (5분 안에 자동으로 다시 보냄): " + e.Message); }
            // With no after-score yet, the before-score is returned.
            return sess.ScoreAfter ?? sess.ScoreBefore;
        }

        /// <summary>신뢰 자동 — 이 PC 에서 체크한 조치가 실제로 해결됐나 새로 본다. 결과를 기록하고, 깨졌으면 신뢰 목록에서 뺀다.
        /// 물을 때가 된 조치는 한 번 묻는다(ReadyToAsk — 정책은 FixTrust 한곳) —
        /// "네"면 그때부터 승인 창 없이 하고, "아니요"면 30일 동안 이 PC 에서 묻지 않는다.</summary>
        private void Trust(List<RemedyItem> acted)
        {
            if (acted.Count == 0) return;
            // Trust timestamps use UTC wall time, while log entries use the injected clock.
            var nowUtc = DateTime.UtcNow;
            var trust = FixTrust.Load(form._paths.LogDir);
            var outcomes = FixTrust.Judge(acted);
            var mlog = new MonitorLog(form._paths.LogDir);
            var ts = form._clock.Now;
            foreach (var (key, ok) in outcomes)
                mlog.WriteAlert(ts, new MonitorAlert("FIX_RESULT", _trusted ? "신뢰 자동 조치 결과" : "승인 조치 결과",
                    Zennerix.Core.Monitoring.AutoFixReport.ResultText(FixTrust.Eligible.Contains(key) ? FixTrust.Name(key) : (FixCatalog.All.TryGetValue(key, out var sf) ? sf.Title : key.ToString()), ok), "정보"));
            // Record returns the keys that lost trust on this run.
            var off = trust.Record(outcomes, nowUtc);
            if (off.Count > 0)
                mlog.WriteAlert(ts, new MonitorAlert("TRUST_OFF", "신뢰 자동 해제", string.Join(", ", off.Select(FixTrust.Name)), "정보"));
            foreach (var key in off) ctx.Echo("신뢰 자동 해제: '" + FixTrust.Name(key) + "' 가 이번에 해결되지 않아 다음부터 다시 승인을 받습니다.");
            var ask = trust.ReadyToAsk(nowUtc);
            if (ask.Count > 0)
            {
                var list = string.Join("\n  · ", ask.Select(FixTrust.Name));
                var yes = ctx.Confirm($"다음 조치는 이 PC 에서 최근 3번 모두 해결이 확인됐습니다.\n  · {list}\n\n" +
                    "다음부터 [점검하고 고치기]에서 이 조치만 남으면 승인 창 없이 바로 할까요?\n" +
                    "(바꾸기 전 기록·되돌리기는 그대로이고, 한 번이라도 해결되지 않으면 자동으로 다시 묻습니다. '아니요'면 30일 동안 묻지 않습니다.)");
                foreach (var key in ask)
                {
                    // One answer applies to every key in the prompt. The stamp is kept per key,
                    // and FixTrust decides when to ask again.
                    if (yes) trust.Allowed[key] = nowUtc; else trust.Declined[key] = nowUtc;
                }
                if (yes) mlog.WriteAlert(ts, new MonitorAlert("TRUST_ON", "신뢰 자동 켬", string.Join(", ", ask.Select(FixTrust.Name)), "정보"));
                ctx.Echo(yes ? "신뢰 자동 켬: " + string.Join(", ", ask.Select(FixTrust.Name))
                         : "신뢰 자동을 켜지 않았습니다 (30일 뒤 다시 묻기)");
            }
            // Always saved, because Record has changed the trust state even when nothing was
            // asked.
            trust.Save(form._paths.LogDir);
        }

        public Task<string> ReportAsync(bool afterFix, CancellationToken ct)
        {
            form.OpenRemedyReportOrLatest(ctx);
            return Task.FromResult(afterFix ? "조치 전·후 보고서" : "점검 보고서");
        }

        public async Task<string?> FeedbackAsync(CancellationToken ct)
        {
            // ★ 이 고장 처리 안에서 본 새 경고만(성격 파악 중이거나 그대로 둠) 오탐 여부를 묻는다. 최대 3건.
            var ask = _new.Where(i => i.State is SecState.알림 or SecState.만료).Take(3).ToList();
            if (ask.Count == 0) return null;
            int judged = 0;
            foreach (var inc in ask)
            {
                var v = form.Choose(JudgePrompt.Text(inc), new[] { "실제 위협이었음", "위협 아님 (오탐)", "잘 모르겠음 (건너뜀)" });
                // A closed dialog (null) or "don't know" (2) is skipped and not counted as judged.
                if (v is null or 2) continue;
                await form.Sec(ctx, "judge", inc.Id, v == 0 ? "real" : "false", "--approve", SimpleApprover);
                judged++;
            }
            return $"새 경고 {ask.Count}건 중 {judged}건 판정";
        }

        public bool LearnAllowed => form.Ai(ctx).LearnAllowed();

        public async Task<string> LearnSendAsync(CancellationToken ct)
        {
            // Thrown as skipped, not failed, so a server-managed PC does not report an error.
            if (FreeLicense.ServerManaged(form._paths))           // ★ 자신의 서버 연결 중 — 이 PC 에서는 자동 조치만(원격 명령). 고장 입력·개선 요약은 안 보낸다.
                throw new StepSkippedException("클라우드·회사 서버에 연결된 PC 는 학습 요약을 보내지 않음 (위탁 자료를 제품 개선에 쓰지 않음)");
            var code = await form.Ai(ctx).LearnAsync("ai", "learn", "send", "--approve", SimpleApprover);
            if (code != 0) throw new InvalidOperationException($"보내지 못함 (코드 {code}, 작업 기록 참고)");
            return "익명 학습 요약 보냄";
        }

        /// <summary>업데이트를 확인한다 — 자기 서버에 붙었는데 거기가 업데이트를 배포하지 않으면(404) "연결 실패"가 아니라 건너뜀으로(업데이트는 설치 파일로).</summary>
        public async Task<string> UpdateCheckAsync(CancellationToken ct)
        {
            // With no managed server and no online address there is nothing to ask. This is a
            // plain result, not an error.
            if (!FreeLicense.ServerManaged(form._paths) && FreeLicense.OnlineUrl().Length == 0)
                return "확인할 업데이트 서버 주소 없음 (설정 전)";
            var code = await new UpdateClient(form._paths, new SystemClock(), ctx.DryRun, ctx.Echo).RunAsync(["update", "check"]);
            var offered = UpdateClient.OfferedRelease(form._paths);
            // A non-zero exit still counts as success when a release was offered. It fails only
            // when there is nothing to show.
            if (code != 0 && offered.Length == 0)
            {
                var note = UpdateClient.LastNote(form._paths);
                // A 404 from a connected server means it does not deploy updates. That is reported
                // as skipped, not as a connection failure.
                if (note.Contains("(404)", StringComparison.Ordinal)) throw new StepSkippedException("연결된 서버가 프로그램 업데이트를 배포하지 않음 (서버 설정 UpdateEnabled 꺼짐) — 새 버전은 설치 파일로 받습니다");
                throw new InvalidOperationException(note.Length > 0 ? note : "업데이트 서버에 연결하지 못함 (작업 기록 참고)");
            }
            return offered.Length > 0 ? "새 버전 " + offered + " 있음 → 왼쪽 아래 [지금 업데이트]" : "최신 버전";
        }
    }
}
