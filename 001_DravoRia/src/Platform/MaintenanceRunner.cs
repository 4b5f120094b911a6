using Zennerix.Core.Monitoring;
using Zennerix.Core.Planning;

namespace DravoRia.Platform;

/// <summary>
/// 메인테넌스 윈도우의 실행 본체 — Core 규칙으로 할 일을 고르고, 평소 서비스실행과 같은 적용을 돌린다.
/// 도는 조건·횟수 계산은 Core(MaintenanceRules)가 맡고, 여기는 그 판단을 실제 감지·적용에 잇는 일만 한다.
/// </summary>
internal static class MaintenanceRunner
{
    /// 한 주기의 유지보수 정비 — 주기 끝의 알림을 돌려준다.
    public static async Task<List<MonitorAlert>> TickAsync(AgentPaths paths, Core.Safety.IClock clock, AutoFixConfig cfg, AutoFixState st, CancellationToken ct)
    {
        var alerts = new List<MonitorAlert>();
        var now = clock.Now;

        // 사용자 없는 주기 수 — 사람이 있거나 알 수 없으면 0으로 되돌린다.
        st.NoUserTicks = UserPresence.NoUser() == true ? st.NoUserTicks + 1 : 0;

        // 점검할 때면 점검만 하고 끝낸다 — 날짜를 남겨 하루 한 번으로 묶는다.
        if (MaintenanceRules.ShouldDiagnose(cfg, st, st.NoUserTicks, now))
        {
            // Set before the await, so the day already counts as diagnosed if the diagnosis
            // throws.
            st.MaintDiagDay = now.Date;
            // Diagnosis always runs as a dry run, and its log is discarded.
            await new AgentEngine(paths, clock, dryRun: true, echo: _ => { })
                .DiagnoseAsync(ct).ConfigureAwait(false);
            return alerts;
        }

        // 고칠 안(플랜) — 대기 항목만 고른다. 일주일 넘은 안은 돌리지 않는다.
        var plan = File.Exists(paths.PlanFile) ? PlanStore.Load(paths.PlanFile) : null;
        // Created must match exactly "yyyy-MM-dd HH:mm". An unparsable value skips the run just as
        // a missing or stale plan does.
        if (plan is null || !DateTime.TryParseExact(plan.Created, "yyyy-MM-dd HH:mm",
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var planOf) ||
            now - planOf > TimeSpan.FromDays(7)) return alerts;

        var pending = plan.Items.Where(i => i.Status == "대기").ToList();
        // Pending keys are recorded with the plan's creation time before Decide reads the state.
        MaintenanceRules.Seen(st, pending.Select(i => i.Key), planOf);
        var d = MaintenanceRules.Decide(cfg, st, pending.Select(i => i.Key), st.NoUserTicks, now);
        if (d.Run.Count == 0) return alerts;

        // 한 주기에 하나 — 고른 것 중 첫 번째만 적용한다.
        var key = d.Run[0];
        var item = pending.First(i => i.Key == key);
        st.MaintLastRun["maint:" + key] = now;   // 실행 전에 기록 — 실패해도 남는다

        var runner = new AgentEngine(paths, clock, dryRun: cfg.DryRun, echo: _ => { }) { By = "유지보수 자동" };
        // Only this item's number is passed, so the rest of the plan is left untouched.
        var r = await runner.ApplyAsync(plan, new[] { item.No }, ct, keepPendingPlan: true).ConfigureAwait(false);

        // The status is read from the plan returned by ApplyAsync; if the item is absent, it shows
        // as "?".
        var outcome = r.Plan.Items.FirstOrDefault(i => i.No == item.No);
        var tag = cfg.DryRun ? "(모의: 기록만) " : "";
        if (r.Blocked is not null)
            alerts.Add(new MonitorAlert("MAINT_BLOCKED", "유지보수 자동 조치 못 함", $"{tag}{item.Title}: {r.Blocked}", "정보"));
        else
            alerts.Add(new MonitorAlert("MAINT_DONE", "유지보수 시간대 자동 조치",
                $"{tag}{item.Title}: {outcome?.Status ?? "?"} — 시작 전 복원 지점을 만들었고 change_log 에 기록했습니다."
                + (r.NeedReboot ? " 재부팅해야 적용됩니다. 자동으로 다시 시작하지 않으니 Zennerix [도구] → 재시작 예약으로 편한 시간을 정하세요." : "")
                + " 결과는 다음 [점검하고 고치기]에서 확인됩니다.", "정보"));
        return alerts;
    }
}
