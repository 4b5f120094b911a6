using DravoRia.Platform;
using Zennerix.Core.Diagnostics;
using Zennerix.Core.Incidents;
using Zennerix.Core.Insight;
using Zennerix.Core.Knowledge;
using Zennerix.Core.Licensing;
using Zennerix.Core.Monitoring;
using Zennerix.Core.Planning;
using Zennerix.Core.Remote;
using Zennerix.Core.Reporting;
using Zennerix.Core.Results;
using Zennerix.Core.Safety;

namespace DravoRia;

/// <summary>콘솔 명령 — 점검·조치·감시·장애·안내·무료판·원격 서명 결과를 출력한다.</summary>
public static class Commands
{
    /// <summary>점검 결과 요약을 출력한다.</summary>
    public static void PrintDiagnosis(DiagnosisOutcome outcome, Action<string> w)
    {
        foreach (CheckResult r in outcome.Results.Sorted())
        {
            w($"[{StatusText.Korean(r.Status)}] {r.Area} - {r.Item}: {r.Value}");
            if (!string.IsNullOrEmpty(r.Action))
                w($"        → {r.Action}");
        }
        int score = outcome.Results.Score;
        w("");
        // The formula text is printed, not computed, so it must stay in step with ResultSet.Score.
        // For example, 2 danger and 3 warning read 100 - 30 - 15 = 55.
        w($"건강 점수 {score}점 ({ResultSet.Grade(score)})   " +
          $"계산: 100 - 15 x 위험 {outcome.Results.Count(Status.Danger)} - 5 x 주의 {outcome.Results.Count(Status.Warn)}");
        if (outcome.Comparison is { } c)
            w($"지난 점검({c.PrevTime}) {c.PrevScore}점 → 이번 {score}점 ({(c.Diff > 0 ? "+" : "")}{c.Diff})");
        w($"보고서: {outcome.ReportFile}");
    }

    /// <summary>조치 결과 학습 — 이 PC 의 항목별 조치 방법 기록과 다음 자동 방법을 보여준다.</summary>
    public static void Learn(AgentPaths paths, Action<string> w)
    {
        Zennerix.Core.Remediation.RemedyLedger ledger = Zennerix.Core.Remediation.RemedyLedger.Load(paths.LogDir);
        (int ok, int err, int again, int noCmd, int imp) = ledger.Totals();
        w($"조치 결과 학습 (이 PC) — 조치 성공 {ok} · 조치 오류 {err} · 효과 없음 {again} · 미조치 {noCmd} · 조치 불가 {imp}");
        // Totals are printed even when there are no items, so the header line always appears.
        if (ledger.Items.Count == 0)
        {
            w("  아직 기록 없음 (점검·조치를 하면 쌓입니다)");
            return;
        }
        foreach ((string key, Zennerix.Core.Remediation.LedgerEntry entry) in ledger.Items.OrderByDescending(kv => kv.Value.LastActed))
        {
            string trail = string.Join(" · ", entry.Methods.Select(kv =>
                $"{Zennerix.Core.Remediation.Remedy.MethodName(kv.Key)} {kv.Value.Tries}회(성공 {kv.Value.Success}/오류 {kv.Value.Error}/효과 없음 {kv.Value.NoEffect})"));
            // Null for both context arguments asks for the next method from the ledger alone.
            FixKey? next = Zennerix.Core.Remediation.MethodLadder.NextAuto(key, null, null, ledger);
            w($"  {key}: {(trail.Length > 0 ? trail : "조치 없음")}"
              + (entry.NotDoneTotal > 0 ? $" · 미조치 {entry.NotDoneTotal}회" : "")
              + (entry.SnoozeUntil is { } su && su > DateTime.Now ? $" · 보류 {su:MM-dd HH:mm}까지" : "")
              + (entry.Impossible > 0 ? " · 조치 불가 판정" : "")
              + (next is { } nk ? $" → 다음 자동 방법: {FixCatalog.All[nk].Title}" : ""));
        }
    }

    /// <summary>학습 분석 — 실행·조치 기록을 모아 실행 오류·반복 루프·개선 제안을 보여주고,
    /// 보고서와 개선 자료를 만들어 경로를 돌려준다(창 [도구]에서 부른다).</summary>
    public static (string Report, string Json) Analyze(AgentPaths paths, int days, Action<string> w)
    {
        Analysis analysis = RunAnalysis.Build(paths.LogDir, DateTime.Now, days);
        (string report, string json) = RunAnalysis.Save(analysis, paths.ReportDir,
            Environment.MachineName, AgentPaths.AppVersion, DateTime.Now);
        // Suggestions at level "참고" are not counted as improvement suggestions, and only the first
        // eight are printed.
        w($"실행·조치 분석 ({days}일): 실행 기록 {analysis.Events}건 · 기능 {analysis.Funcs.Count}개 · 실행 오류 {analysis.Funcs.Sum(f => f.Errors)} · 반복 루프 {analysis.Loops.Count} · 잠긴 기능 재요청 {analysis.Funcs.Sum(f => f.Locked)} · 개선 제안 {analysis.Suggestions.Count(x => x.Level != "참고")}건");
        foreach (Suggestion s in analysis.Suggestions.Take(8))
            w($"  [{s.Level}] {s.Area}: {s.Text}");
        w($"보고서: {report}");
        w($"개선 자료: {json}");
        return (report, json);
    }

    /// <summary>조치 결과 확인 — 최근 조치 세션의 조치·미조치·해결 방법.</summary>
    public static void RemedyFinal(AgentPaths paths, Action<string> w)
    {
        Zennerix.Core.Remediation.RemedySession? session = Zennerix.Core.Remediation.Remedy.Load(Path.Combine(paths.LogDir, "조치세션_현재.json"));
        if (session is null)
        {
            w("조치 결과: 조치 기록 없음 (화면 [점검하고 고치기] 또는 [점검·조치] 뒤에 생김)");
            return;
        }
        var f = Zennerix.Core.Remediation.Remedy.Final(session);
        w($"조치 결과 ({session.Id}) — {Zennerix.Core.Remediation.Remedy.Conclusion(session)}");
        w($"■ 조치 {f.Done.Count}건");
        foreach (string x in f.Done) w($"  · {x}");
        w($"■ 미조치 {f.NotDone.Count}건");
        foreach (string x in f.NotDone) w($"  · {x}");
        w($"■ 해결 방법 {f.Solutions.Count}건");
        foreach (string x in f.Solutions) w($"  · {x}");
    }

    /// <summary>점검 결과로 조치 세션을 만들고 항목마다 자동 조치 도우미를 정한 뒤,
    /// 자동 처리율과 부품 교체 권장 건수를 돌려준다.</summary>
    public static (Zennerix.Core.Remediation.RemedySession Session,
        (int Self, int Total, int Rate) Cov, int Hw) AutoRate(AgentPaths paths, ResultSet results)
    {
        Zennerix.Core.Remediation.RemedySession session = Zennerix.Core.Remediation.Remedy.Create(results, paths.SystemLetter, DateTime.Now,
            Environment.MachineName, Zennerix.Core.Remediation.RemedyLedger.Load(paths.LogDir));
        // 부팅 관련 항목은 부팅 도우미 종류를, 나머지는 항목별 도우미를 정한다.
        string boot = Zennerix.Core.Remediation.AutoCoverage.BootKind(session);
        // Items marked NoHelper keep whatever HelperKind they already had.
        foreach (Zennerix.Core.Remediation.RemedyItem i in session.Items.Where(x => !x.NoHelper))
        {
            // Matches exact "area|item" key strings. Renaming one of these items stops it from
            // getting the boot helper.
            bool bootLink = i.KbId == "slow-boot" || i.Key is "성능|부팅 시간" or "성능|부팅을 늦춘 항목 (30일)" or "성능|시작 프로그램";
            // Empty string when HelperFor finds no helper.
            i.HelperKind = bootLink ? boot : Zennerix.Core.Remediation.AutoCoverage.HelperFor(i.Key) ?? "";
        }
        var backup = Zennerix.Core.Backup.BackupConfig.Load(Path.Combine(paths.BaseDir, "backup_config.json"));
        // Backup counts as available only when the config file loads and names a drive.
        return (session, Zennerix.Core.Remediation.AutoCoverage.Rate(session, backup is not null && backup.DriveId.Length > 0),
            session.Items.Count(Zennerix.Core.Remediation.AutoCoverage.IsHardware));
    }

    /// <summary>자동 조치로 고칠 수 있는 문제의 비율을 한 줄로 만든다 — 부품 교체 권장 항목은 따로 알린다.</summary>
    public static string AutoRateLine(AgentPaths paths, ResultSet results)
    {
        // Builds a whole remedy session just to read the rate and hardware count, and the session
        // itself is discarded.
        var (_, cov, hw) = AutoRate(paths, results);
        return $"자동 처리율 {cov.Rate}% (Zennerix 가 고칠 수 있는 문제 {cov.Self} / {cov.Total}건"
            + (hw > 0 ? $" · 부품 교체 권장 {hw}건 제외" : "") + " · 화면 [점검·조치] → [자동 조치 한 번에])";
    }

    public static void PrintPlan(FixPlan plan, Action<string> w)
    {
        // An empty plan prints one line and returns before the header.
        if (plan.Items.Count == 0) { w("수정 제안이 없습니다."); return; }
        w("");
        w($"수정 제안 (점검 {plan.Created} · 건강 점수 {plan.Score}점)");
        foreach (FixPlanItem it in plan.Items)
        {
            w($"  {it.No}. {it.Title}   [위험도 {FixCatalog.Korean(it.Risk)} · {it.Minutes}{(it.Reboot ? " · 재부팅 필요" : "")}]");
            w($"     이유: {it.Reason}");
            w($"     바뀌는 것: {it.Change}");
        }
        w("승인하려면: DravoRia.exe apply <번호> (예: apply 1,3 / apply A). 먼저 --dry-run 으로 확인할 수 있습니다.");
    }

    // ───── 실시간 감시 ─────

    public static void MonitorSummary(AgentPaths paths, IClock clock, Action<string> w)
    {
        DateTime since = clock.Now.AddHours(-24);
        var rows = new List<string[]>();
        // Reads both last month's and this month's files, so a 24-hour window that crosses a month
        // boundary keeps its earlier rows. AddMonths(-1) on the 31st still lands in the previous
        // month.
        foreach (DateTime m in new[] { clock.Now.AddMonths(-1), clock.Now })
            rows.AddRange(SimpleCsv.Read(Path.Combine(paths.LogDir, $"모니터링_{m:yyyyMM}.csv")));
        // Rows with fewer than five columns or an unreadable time are dropped here. This keeps the
        // column reads below (indexes up to 4) inside each row.
        rows = rows.Where(r => r.Length >= 5 && SimpleCsv.Time(r[0]) is { } t && t >= since).ToList();
        w("모니터링 기록 (최근 24시간)");
        if (rows.Count == 0) { w("  측정 기록이 없습니다. 서비스가 설치·실행 중인지 확인하세요."); }
        else
        {
            // Column layout of the monitoring CSV: 1 CPU, 2 memory, 4 disk use. Column 3, free
            // space percent, is read separately for its minimum.
            foreach ((string name, int col) in new[] { ("CPU%", 1), ("메모리%", 2), ("디스크사용%", 4) })
            {
                var vals = Col(rows, col);
                if (vals.Count > 0) w($"  {name,-10} 평균 {vals.Average(),5:0}   최고 {vals.Max(),5:0}");
            }
            var disk = Col(rows, 3);
            if (disk.Count > 0) w($"  {paths.SystemLetter} 남은 공간 최저 {disk.Min():0.0}%");
            w($"  측정 {rows.Count}회");
        }
        var alerts = SimpleCsv.Read(Path.Combine(paths.LogDir, "monitor_alerts.csv"))
            .Where(r => r.Length >= 3 && SimpleCsv.Time(r[0]) is { } t && t >= clock.Now.AddDays(-7)).ToList();
        // InvariantCulture makes "12.5" parse the same on every system locale. Unparsable cells
        // are skipped, so a metric's average can cover fewer values than the row count printed
        // below.
        List<double> Col(IEnumerable<string[]> rs, int col) => rs
            .Select(r => double.TryParse(r[col], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v) ? (double?)v : null)
            .OfType<double>().ToList();
        w("");
        w($"최근 7일 알림 {alerts.Count}건");
        // Shows the last ten alerts in file order.
        foreach (string[] a in alerts.TakeLast(10)) w($"  {a[0]}  {a[1]}: {a[2]}");
    }

    /// <summary>실행 중인 서비스에 시험 알림을 파일로 요청하고, 최대 20초 동안 결과 파일을 기다린다.</summary>
    public static async Task<bool> ServiceTestAlertAsync(AgentPaths paths, Action<string> w, CancellationToken ct)
    {
        paths.Ensure();
        string req = MonitorService.TestRequestFile(paths), res = MonitorService.TestResultFile(paths);
        DateTime asked = DateTime.Now;
        // The request time is written in round-trip "O" format.
        await File.WriteAllTextAsync(req, asked.ToString("O"), ct).ConfigureAwait(false);
        w("서비스에 시험 알림을 요청했습니다. 최대 20초 기다립니다...");
        // Twenty one-second polls make the roughly 20-second limit. Cancelling throws out of
        // Task.Delay rather than returning false.
        for (int i = 0; i < 20; i++)
        {
            await Task.Delay(1000, ct).ConfigureAwait(false);
            // A result file left by an earlier request has an older write time and is ignored. The
            // one-second allowance still accepts a result stamped just before `asked`.
            if (File.Exists(res) && File.GetLastWriteTime(res) >= asked.AddSeconds(-1))
            {
                w("서비스 응답: " + await File.ReadAllTextAsync(res, ct).ConfigureAwait(false));
                return true;
            }
        }
        w("20초 안에 서비스 응답이 없습니다. 서비스가 실행 중인지 확인하세요 (sc query \"DravoRia\").");
        return false;
    }

    public static void HealthSummary(IClock clock, int days, Action<string> w)
    {
        var opt = AppSettings.Health();
        w($"장애 기록 요약 (최근 {days}일, 읽기만)");
        var sig = HealthCollector.Collect(clock.Now.AddDays(-days), opt.Services, true, opt.ProbeAddresses, false);
        foreach (string l in HealthRules.Summary(sig, sig.StoppedServices, sig.Disks, sig.Net)) w(l);
        w("실시간 감시는 서비스가 5분마다 하며, 반복 충돌·하드웨어 오류·서비스 멈춤·연결 끊김이 있으면 화면에 알립니다.");
    }

    // ───── 장애 기록·추적 ─────

    /// <summary>기록된 장애를 보고, 메모·조치·해결을 기록하고, 조치 효과와 재발 예방 제안을 보여준다.
    /// 성공 0 · 사용 오류 2.</summary>
    public static int Incidents(AgentPaths paths, IClock clock, string[] a, Action<string> w)
    {
        static string L(DateTime u) => u.ToLocalTime().ToString("MM-dd HH:mm");
        // No argument means list, and subcommands are case-insensitive.
        string sub = a.Length == 0 ? "list" : a[0].ToLowerInvariant();
        // Incident times are compared against UTC now and converted to local time only for
        // display.
        DateTime now = clock.Now.ToUniversalTime();
        IncidentFile file = IncidentRecorder.Read(paths);
        var fleet = IncidentRecorder.FleetStats(paths);
        // Null both when the argument is missing and when no incident matches it.
        string? Ref(int i) => a.Length <= i ? null : ResolveIncidentId(file, a[i]);
        switch (sub)
        {
            case "list":
            case "all":
            {
                // Plain list shows open items plus those resolved within 30 days, and "all" shows
                // every item. Open items come first, then the most recently seen.
                var list = file.Items
                    .Where(i => sub == "all" || i.IsOpen || (i.ResolvedAt is { } r && r >= now.AddDays(-30)))
                    .OrderByDescending(i => i.IsOpen).ThenByDescending(i => i.LastSeen).ToList();
                if (list.Count == 0) { w("기록된 장애가 없습니다."); return 0; }
                w($"장애 {list.Count}건 (열림 {list.Count(i => i.IsOpen)}건)  — 자세히: incidents show <번호>");
                foreach (Incident i in list)
                    w($"  {i.Id}  [{i.StateText}] {i.Title}  · {i.Count}회 · 재발 {i.Recurrences} · 마지막 {L(i.LastSeen)}");
                return 0;
            }
            case "show":
            {
                string? id = Ref(1);
                Incident? inc = id is null ? null : IncidentEngine.Find(file, id);
                if (inc is null) { w("그 번호의 장애가 없습니다. incidents list 로 번호를 보세요."); return 2; }
                foreach (string l in IncidentEngine.Render(file, inc, now, fleet, null)) w(l);
                return 0;
            }
            case "note":
            case "fixed":
            case "resolve":
            {
                string? id = Ref(1);
                if (id is null) { w($"사용법: incidents {sub} <번호> {(sub == "resolve" ? "[메모]" : "<글>")}"); return 2; }
                string text = string.Join(" ", a.Skip(2));
                // Note and fixed share AddNote and differ only in the last flag. Resolve records
                // the actor as "사용자". The text may be empty when no words follow the id.
                bool done = IncidentRecorder.Update(paths, x => sub == "resolve"
                    ? IncidentEngine.Resolve(x, id, "사용자", now, text)
                    : IncidentEngine.AddNote(x, id, text, now, sub == "fixed"));
                w(done ? (sub == "resolve" ? "해결로 기록했습니다." : "기록했습니다.") : "기록하지 못했습니다 (번호·내용·상태를 확인하세요).");
                return done ? 0 : 2;
            }
            case "learn":
            {
                IReadOnlyList<FixStat> list = IncidentEngine.Learn(file, now);
                w("조치 효과 (조치 뒤 7일 안에 같은 장애가 다시 나오면 '효과 없음'):");
                // Worked example of the printed score: 2 effective out of 3 judged gives
                // (2+1)/(3+2) = 0.60. With nothing judged it starts at 0.50.
                w("  점수 = (효과 있음 + 1) / (판정 건수 + 2)  — 이 PC 3건 이상일 때 추천 순서에 씀");
                if (list.Count == 0) w("  아직 판정할 조치 기록이 없습니다.");
                foreach (var g in list.GroupBy(x => x.TypeId))
                {
                    w("  ■ " + (Zennerix.Core.Knowledge.KnowledgeBase.Get(g.Key)?.Title ?? g.Key));
                    foreach (FixStat st in g) w($"     {st.Title}: {st.Text} · 점수 {st.Score:0.00}");
                }
                if (fleet.Count > 0) w($"  (서버 전체 통계 {fleet.Count}가지도 받아 두었습니다 — 서버 자료 5건 이상이면 추천에 씀)");
                return 0;
            }
            case "prevent":
            {
                List<Prevention> preventions = IncidentEngine.Prevent(file, now, fleet);
                if (preventions.Count == 0)
                {
                    w("재발 예방 제안이 없습니다 (90일 안에 2번 이상 생긴 장애가 없음).");
                    return 0;
                }
                foreach (Prevention p in preventions) w($"■ {p.Title}: 90일 안에 {p.Episodes90}번 — {p.Advice}");
                return 0;
            }
            default:
                w("사용법: incidents [list|all|show <번호>|note <번호> <글>|fixed <번호> <한 일>|resolve <번호> [메모]|learn|prevent]");
                return 2;
        }
    }

    /// <summary>무료판 기간 — 상태 보기, 갱신 요청 보내기·요청 파일 만들기, 갱신 코드 넣기, 운영자에게 연장 요청·결과 확인.
    /// 성공 0 · 동의 안 함 1 · 사용 오류 2 · 실패 3 · 온라인 갱신 대신 요청 파일을 만듦 4.</summary>
    public static async Task<int> FreeAsync(AgentPaths paths, IClock clock, string[] a, Action<string> w,
        Func<string, bool> approve, CancellationToken ct)
    {
        DateTime now = clock.Now;
        // No argument means status.
        string sub = a.Length == 0 ? "status" : a[0].ToLowerInvariant();
        // On a server-managed PC every subcommand except status returns 0 without doing anything.
        if (FreeLicense.ServerManaged(paths) && sub != "status")
        {
            w("이 PC는 회사 서버·클라우드에 연결돼 있어 무료판 갱신이 필요 없습니다.");
            return 0;
        }
        string Opt(string key, string def)
        {
            int i = Array.IndexOf(a, key);
            // Returns the default when the key is absent or is the last argument with no value
            // after it.
            return i < 0 || i + 1 >= a.Length ? def : a[i + 1];
        }
        switch (sub)
        {
            case "status":
            {
                if (FreeLicense.ServerManaged(paths))
                {
                    w("서버·클라우드 연결: 서버(클라우드)의 라이선스를 따릅니다 (무료판 갱신 필요 없음).");
                    return 0;
                }
                FreeState st = FreeLicense.State(paths, now);
                FreeStatus status = FreeLicense.Status(paths, now);
                w(status.Text);
                if (status.Problem != null) w("참고: " + status.Problem);
                w($"설치 ID: {st.InstallId} · 처음 시작 {st.FirstStart:yyyy-MM-dd}");
                string? url = FreeLicense.OnlineUrl();
                w("온라인 갱신: " + (url is { Length: > 0 } ? url : "설정 안 됨 (파일 방식 사용)"));
                // Worked example of the printed rule. If the current expiry is 30 days away, it is
                // capped at today+7, so the new expiry is today+7 days+8 months. If it expired 10
                // days ago, max picks today, giving today+8 months.
                w("갱신 규칙: 새 기한 = max(오늘, min(지금 기한, 오늘+7일)) + 8개월");
                foreach (string h in st.History.TakeLast(6)) w("  " + h);
                if (st.RequestId.Length > 0)
                    w($"운영자 연장 요청: {st.RequestId} ({(st.RequestAt?.ToLocalTime()):yyyy-MM-dd HH:mm} 보냄) — 처리를 기다리는 중");
                return 0;
            }
            case "send":
            case "request":
            {
                // Only `stats == true` is passed on, so no flag and --no-stats both send no
                // statistics. If both flags are given, --stats wins.
                bool? stats = a.Contains("--stats") ? true : a.Contains("--no-stats") ? false : (bool?)null;
                RenewalReport r = FreeLicense.Prepare(paths, now, stats == true);
                string? problem = FreeLicense.PrivacyProblem(r);
                if (problem != null) { w(problem); return 3; }
                string preview = string.Join(Environment.NewLine, FreeRenewal.Preview(r));
                if (!approve(preview))
                {
                    w("동의하지 않아 아무것도 보내지 않았습니다. (점검·안내·감시 알림은 계속 쓸 수 있습니다)");
                    return 1;
                }
                // A failed online send with fallback set falls through to the request-file path
                // below, using the report the user already approved. That path then returns 4
                // instead of 0.
                if (sub == "send")
                {
                    (string? error, bool fallback) = await FreeLicense.SendAsync(paths, r, now, ct);
                    if (error == null)
                    {
                        w("보냈고 갱신했습니다. " + FreeLicense.Status(paths, now).Text);
                        return 0;
                    }
                    w(error);
                    if (!fallback) return 3;
                    w("온라인 갱신이 안 돼 '갱신 요청 파일 만들기'로 이어서 진행합니다 (방금 동의한 같은 내용, 이 PC 에만 저장).");
                }
                // For request, the first argument after the subcommand that does not start with
                // "--" is the output file. Send always uses the default file name.
                string file = (sub == "request" ? a.Skip(1).FirstOrDefault(x => !x.StartsWith("--", StringComparison.Ordinal)) : null)
                    ?? FreeLicense.DefaultRequestFile(now);
                FreeLicense.WriteRequest(file, r);
                w("갱신 요청 파일을 만들었습니다: " + file);
                w("이 파일을 Zennerix 공급자(받은 곳)에게 이메일로 보내세요. 받은 갱신 코드(MTRN1.… 또는 .mtrn 파일)를 'DravoRia free apply <코드|파일>' 또는 창의 '갱신 코드 넣기'로 넣으면 8개월 연장됩니다.");
                w("※ 요청을 새로 만들면 이전 요청의 코드는 쓸 수 없습니다 (마지막 요청의 코드만 유효).");
                return sub == "send" ? 4 : 0;
            }
            case "ask":
            {
                RenewalReport r = FreeLicense.Prepare(paths, now, false);
                string? problem = FreeLicense.PrivacyProblem(r);
                if (problem != null) { w(problem); return 3; }
                if (!approve("운영자에게 무료 기간 연장 요청 — 보낼 내용\n" + string.Join(Environment.NewLine, FreeRenewal.Preview(r)) + "\n+ 적은 이름·연락처·메모"))
                {
                    w("동의하지 않아 보내지 않았습니다.");
                    return 1;
                }
                string? error = await FreeLicense.AskAsync(paths, r, now, Opt("--name", ""), Opt("--contact", ""),
                    int.TryParse(Opt("--months", "8"), out int months) ? months : 8, Opt("--message", ""), ct);
                w(error ?? "운영자에게 연장 요청을 보냈습니다. 처리되면 자동으로 적용됩니다 ('free check' 또는 창의 [요청 결과 확인]).");
                return error == null ? 0 : 3;
            }
            case "check":
            {
                FreeState st = FreeLicense.State(paths, now);
                // Having no outstanding request is not an error and returns 0.
                if (st.RequestId.Length == 0) { w("보낸 연장 요청이 없습니다."); return 0; }
                string? result = await FreeLicense.CheckAskAsync(paths, now, ct);
                w(result ?? $"요청 {st.RequestId} 처리를 기다리는 중입니다 ({(st.RequestAt?.ToLocalTime()):MM-dd HH:mm} 보냄).");
                return 0;
            }
            case "apply":
            {
                if (a.Length < 2) { w("사용법: free apply <MTRN1.코드 또는 .mtrn 파일>"); return 2; }
                // Remaining arguments are rejoined with spaces, so a file path containing spaces
                // arrives whole.
                string? error = FreeLicense.ApplyCode(paths, string.Join(" ", a.Skip(1)), now);
                w(error ?? "갱신했습니다. " + FreeLicense.Status(paths, now).Text);
                return error == null ? 0 : 3;
            }
            default:
                w("사용법: free [status|send|request [파일]|apply <코드|파일>|ask [--months N --name 이름 --contact 연락처 --message 메모]|check]");
                return 2;
        }
    }

    /// <summary>장애 번호를 찾는다 — 전체 번호 또는 끝 4자리 숫자. 찾지 못하면 null.</summary>
    public static string? ResolveIncidentId(IncidentFile file, string s)
    {
        // An exact id match wins. Otherwise a number matches the zero-padded suffix: "7" finds an
        // id ending in "-0007", and the first such item in file order is returned.
        if (IncidentEngine.Find(file, s) is { } exact) return exact.Id;
        if (int.TryParse(s, out int n))
            return file.Items.FirstOrDefault(i => i.Id.EndsWith("-" + n.ToString("D4"), StringComparison.Ordinal))?.Id;
        return null;
    }

    // ───── 조치 지식 안내 ─────

    /// <summary>조치 지식 안내 — 이름·검색어로 찾아 보여주거나, 최근 점검 결과와 최근 7일 알림에 맞는 조치 단계를 보여준다.</summary>
    public static void Guide(AgentPaths paths, IClock clock, string query, Action<string> w)
    {
        IReadOnlyList<KbEntry> all = Zennerix.Core.Knowledge.KnowledgeBase.All;
        // Accepts "list" in any case or the Korean word for list.
        if (string.Equals(query, "list", StringComparison.OrdinalIgnoreCase) || query == "목록")
        {
            w($"조치 지식 목록 ({all.Count}가지). 자세히 보기: DravoRia guide <이름>");
            foreach (KbEntry e in all)
                w($"  · {e.Title}{(e.Benign ? "  (대부분 무시해도 됨)" : "")}   [{e.Id}]");
            return;
        }
        if (!string.IsNullOrWhiteSpace(query))
        {
            KbEntry? hit = Zennerix.Core.Knowledge.KnowledgeBase.Get(query.Trim());
            // An exact match uses the trimmed query, and the search fallback uses the query as
            // typed.
            KbEntry[] hits = hit is null ? Zennerix.Core.Knowledge.KnowledgeBase.Search(query).ToArray() : [hit];
            if (hits.Length == 0)
            {
                w($"'{query}'에 맞는 항목이 없습니다. 전체 목록: DravoRia guide list");
                return;
            }
            foreach (KbEntry e in hits)
            {
                foreach (string l in Zennerix.Core.Knowledge.KnowledgeBase.Render(e)) w(l);
                w("");
            }
            return;
        }
        // Entry ids already shown for the latest check are skipped in the alert section. The same
        // set also stops one entry from appearing for several alerts.
        HashSet<string> shown = new();
        HistoryEntry? latest = new HistoryStore(paths.HistoryDir).LoadLatest();
        if (latest is null)
            w("점검 기록이 없습니다. 먼저 '지금 점검'(diagnose)을 하면 결과에 맞는 안내가 나옵니다.");
        else
        {
            IReadOnlyList<(KbEntry Entry, List<CheckResult> Matched)> matches =
                Zennerix.Core.Knowledge.KnowledgeBase.ForResults(latest.Results);
            w($"최근 점검 ({latest.Time}, {latest.Score}점)의 위험·주의 항목에 맞는 조치 안내 {matches.Count}가지");
            foreach ((KbEntry entry, List<CheckResult> matched) in matches)
            {
                shown.Add(entry.Id);
                w("");
                w("해당 항목: " + string.Join(", ", matched.Select(i => $"[{StatusText.Korean(i.Status)}] {i.Item} = {i.Value}")));
                foreach (string l in Zennerix.Core.Knowledge.KnowledgeBase.Render(entry)) w(l);
            }
        }
        // Alerts need at least two columns because row[1] is matched and printed.
        List<string[]> alerts = SimpleCsv.Read(Path.Combine(paths.LogDir, "monitor_alerts.csv"))
            .Where(r => r.Length >= 2 && SimpleCsv.Time(r[0]) is { } t && t >= clock.Now.AddDays(-7)).ToList();
        List<(KbEntry Entry, string[] Row)> alertHits = alerts
            .SelectMany(a => Zennerix.Core.Knowledge.KnowledgeBase.ForAlert(a[1]).Select(e => (e, a)))
            .Where(x => shown.Add(x.e.Id)).ToList();
        if (alertHits.Count > 0)
        {
            w("");
            w($"최근 7일 알림에 맞는 조치 안내 {alertHits.Count}가지");
            foreach ((KbEntry entry, string[] row) in alertHits)
            {
                w("");
                w($"알림: {row[0]} {row[1]}");
                foreach (string l in Zennerix.Core.Knowledge.KnowledgeBase.Render(entry)) w(l);
            }
        }
        w("");
        w("'→ Zennerix 수정' 표시가 있는 단계는 '수정 계획 보기·승인' 또는 DravoRia fix <이름> 으로 같은 안전장치(확인·기록)를 거쳐 실행할 수 있습니다.");
        w("전체 목록: DravoRia guide list");
    }

    /// <summary>복구 안내 — 증상별 복구 순서를 보여주기만 하고 직접 실행하지 않는다.</summary>
    public static void RecoveryGuide(Action<string> w)
    {
        string[] lines =
        [
            "증상별 복구 순서 (위에서부터 가벼운 방법)",
            "",
            "1. 특정 프로그램만 문제 → '앱 업데이트 확인·설치'로 최신화, 그래도 같으면 그 프로그램을 제거 후 다시 설치",
            "2. 느려짐·오류가 잦음 → '지금 점검' 후 수정 계획 승인 (임시 파일 정리, 시스템 파일 복구 DISM·SFC 등)",
            "3. 업데이트·드라이버 설치 뒤부터 문제 →",
            "   설정 > Windows 업데이트 > 업데이트 기록 > 업데이트 제거, 또는 '복원 지점으로 되돌리기' (설치 전 날짜 선택)",
            "4. 인터넷이 안 됨 → 수정 '네트워크 초기화'(재부팅 필요). 공유기까지도 안 되면 공유기·케이블 확인",
            "5. 시스템 파일 손상이 남음 → 설정 > 시스템 > 복구 > 'Windows 업데이트로 문제 해결' (파일·앱 유지하고 Windows 다시 설치)",
            "6. 지운 파일을 되살려야 함 → [백업·복구] › '파일 복원' (백업에서 바탕화면 새 폴더로)",
            "7. Windows가 켜지지 않음 → 자동 복구·빠른 컴퓨터 복구가 먼저 시도됨.",
            "   안 되면 고급 시작(설정 > 시스템 > 복구 > 고급 시작) → 문제 해결 → 고급 옵션 → 시스템 복원 또는 시스템 이미지 복구",
            "8. 디스크 고장·교체 → 새 디스크를 넣고 복구 USB로 부팅 → 시스템 이미지 복구 (BitLocker 복구 키 필요할 수 있음)",
            "",
            "준비 상태는 '지금 점검' 결과의 [복구] 항목(WinRE, 빠른 컴퓨터 복구, 복원 지점, 백업)에서 확인하세요.",
            "Zennerix는 PC 전체를 되돌리는 작업(시스템 복원·초기화·이미지 복구)을 대신 실행하지 않습니다. 화면을 직접 보며 진행하세요.",
        ];
        foreach (string l in lines) w(l);
    }

    /// <summary>자동 복구 설정 화면의 항목 — AutoFixFlags·AutoFixFromFlags 와 같은 순서.</summary>
    public static readonly string[] AutoFixItems =
    [
        "자동 복구 사용 (끄면 알림만 함)",
        "모의 모드: 무엇을 했을지 기록·알림만 하고 실제로 바꾸지 않음 (처음엔 이것부터 권장)",
        "멈춘 핵심 서비스 다시 시작 (인쇄·소리·네트워크·방화벽·작업 스케줄러)",
        "시스템 드라이브 공간 부족 시 임시 파일 정리 (1일 지난 Windows 임시 파일만)",
        "공유기는 되는데 DNS만 실패하면 DNS 캐시 비우기",
        "인쇄 스풀러가 24시간 안에 다시 멈추면 인쇄 대기열 비우기 (대기 중 문서 삭제됨)",
        "PC 시계가 5분 이상 틀리면 시간 서버와 다시 맞추기 (시간대·서버 설정은 그대로)",
        "Defender 백신 정의가 3일 이상 오래되면 업데이트 (Defender 가 주 백신일 때만)",
        "꺼진 방화벽 켜기 (회사·그룹 정책으로 정한 PC 는 하지 않고 알림만)",
        "유지보수 시간대(점심·저녁)에만 시스템 파일 복구·업데이트 구성요소 초기화 — 사용자 없음 10분 이상 · 서로 다른 날 2번 이상 나온 문제 · 복원 지점 먼저 · 재부팅 안 함 (기본 꺼짐)",
    ];

    /// <summary>설정 → 화면 체크 상태(AutoFixItems 순서, 맨 앞 항목이 전체 사용 여부).</summary>
    public static bool[] AutoFixFlags(AutoFixConfig c) =>
    [
        c.Enabled, c.DryRun, c.RestartServices, c.CleanupLowDisk, c.FlushDnsOnFailure,
        c.ResetPrintQueue, c.SyncClock, c.UpdateDefenderSignature, c.TurnOnFirewall, c.MaintenanceRepair,
    ];

    /// <summary>체크 상태 → 설정.</summary>
    public static AutoFixConfig AutoFixFromFlags(IReadOnlyCollection<int> on) =>
        new()
        {
            Enabled = on.Contains(0), DryRun = on.Contains(1),
            RestartServices = on.Contains(2), CleanupLowDisk = on.Contains(3),
            FlushDnsOnFailure = on.Contains(4), ResetPrintQueue = on.Contains(5), SyncClock = on.Contains(6),
            UpdateDefenderSignature = on.Contains(7), TurnOnFirewall = on.Contains(8), MaintenanceRepair = on.Contains(9),
        };

    /// <summary>화면에서 고른 설정을 파일에 쓴다 — 서비스는 다음 측정부터 적용한다.</summary>
    public static void SaveAutoFix(AgentPaths paths, IClock clock, AutoFixConfig cfg, Action<string> w)
    {
        string file = MonitorService.AutoFixFile(paths);
        // The old description is read before the save so the change-log entry shows before →
        // after.
        string before = AutoFixConfig.Load(file).Describe();
        // 실제로 바꾸는 자동 모드(모의 모드 아님)를 켜는 저장일 때만 이 PC 에서 승인한 것으로 적는다.
        cfg.LocalApproved = cfg.Enabled && !cfg.DryRun;
        cfg.Save(file);
        new ChangeExecutor(new CsvChangeLog(paths.ChangeLogFile, clock)).Note("자동 복구 설정 변경", $"{before} → {cfg.Describe()}");
        w($"자동 복구: {cfg.Describe()}");
        w("서비스가 다음 측정(최대 5분 뒤)부터 적용합니다. 한 동작은 24시간에 3번까지, 그 뒤에는 '사람 확인 필요' 알림만 합니다.");
        w("자동 복구 기록: Logs\\change_log.csv (변경), Logs\\monitor_alerts.csv (결과 알림)");
    }

    /// <summary>현재 자동 복구 설정·동작별 최근 시도를 보여준다.</summary>
    public static void AutoFixStatus(AgentPaths paths, Action<string> w)
    {
        AutoFixConfig cfg = AutoFixConfig.Load(MonitorService.AutoFixFile(paths));
        w("자동 복구: " + cfg.Describe());
        bool[] flags = AutoFixFlags(cfg);
        // Indexes flags and items in step, so both arrays must stay the same length.
        for (int i = 0; i < AutoFixItems.Length; i++)
            w($"  [{(flags[i] ? "v" : " ")}] " + AutoFixItems[i]);
        AutoFixState st = AutoFixState.Load(Path.Combine(paths.LogDir, "autofix_state.json"));
        foreach ((string kind, List<DateTime> at) in st.Attempts.Where(p => p.Value.Count > 0))
            w($"  최근 시도 {kind}: {at.Count}번, 마지막 {at.Max():MM-dd HH:mm}");
        // 유지보수 자동 복구 — 시간대 상태와 종류별 마지막 실행(서비스 기록, 화면은 읽기만 한다)
        w($"  유지보수 시간대: {cfg.MaintenanceHours} (로컬 시각){(cfg.MaintenanceRepair ? "" : " — 꺼짐")} · 바꾸기: autofix hours 12-13,19-23");
        foreach ((string kind, DateTime at) in st.MaintLastRun)
            w($"  유지보수 자동 {kind.Replace("maint:", "")}: 마지막 {at:MM-dd HH:mm}");
        FixTrust trust = FixTrust.Load(paths.LogDir);
        w(trust.Allowed.Count == 0
            ? "  신뢰 자동: 없음 (승인한 조치가 3번 연속 해결되면 한 번 묻습니다)"
            : "  신뢰 자동(승인 창 없이): " + string.Join(", ", trust.Allowed.Keys.Select(FixTrust.Name)));
    }

    /// <summary>최근 N일 변경 기록·알림을 시간순으로 모은 조치 이력 파일을 만들고 경로를 돌려준다(화면 [도구] › [조치 이력 보기]).</summary>
    public static string TimelineReport(AgentPaths paths, IClock clock, int days)
    {
        DateTime now = clock.Now;
        IReadOnlyList<ActionTimeline.Entry> rows = ActionTimeline.Build(
            SimpleCsv.Read(paths.ChangeLogFile),
            SimpleCsv.Read(Path.Combine(paths.LogDir, "monitor_alerts.csv")),
            now.AddDays(-days));
        return ActionTimeline.Save(paths.ReportDir, rows, Environment.MachineName, now.AddDays(-days), now);
    }

    /// <summary>서버가 보낸 서명 키 가운데 이 PC 가 아직 믿지 않는 것(지문·설명·상태). 서버에 연결돼 있지 않으면 빈 목록.</summary>
    public static List<(string Fingerprint, string Desc, string State)> NewSigners(AgentPaths paths)
    {
        RemoteState? state = RemoteState.Load(RemoteAgent.StateFile(paths));
        return state is null ? [] : ActionPolicy.NewSigners(state.TrustedSigners, state.SignerKeys);
    }

    /// <summary>고른 지문의 서명 키를 이 PC 에서 믿도록 추가하고 변경 기록에 남긴다. 화면과 콘솔이 같이 쓴다. 추가한 개수를 돌려준다.</summary>
    public static int TrustSigners(AgentPaths paths, IClock clock, IEnumerable<string> fingerprints, string by, Action<string> w)
    {
        string stateFile = RemoteAgent.StateFile(paths);
        RemoteState? state = RemoteState.Load(stateFile);
        if (state is null) { w("서버에 연결돼 있지 않습니다."); return 0; }
        Dictionary<string, (string Fingerprint, string Desc, string State)> offered = ActionPolicy
            .NewSigners(state.TrustedSigners, state.SignerKeys).ToDictionary(x => x.Fp);
        int added = 0;
        // Input fingerprints are lowercased before lookup, so they match the offered list in
        // lowercase form.
        foreach (string fp in fingerprints.Select(f => f.ToLowerInvariant()))
        {
            // Shows at most the first 16 characters of an unknown fingerprint.
            if (!offered.TryGetValue(fp, out var row)) { w("목록에 없는 지문이라 건너뜀: " + fp[..Math.Min(16, fp.Length)] + "…"); continue; }
            state.TrustedSigners.Add(fp);
            // 이 PC 에서 믿기로 한 서명자는 변경 기록에 남긴다.
            new ChangeExecutor(new CsvChangeLog(paths.ChangeLogFile, clock)).Note("원격 조치 서명자 추가 (PC 에서 승인)", $"{row.Desc} · {fp} · 승인 {by}");
            w($"믿음: {row.Desc} (지문 {fp[..16]}…)");
            added++;
        }
        // The state file is written only when at least one key was added. Each change-log entry is
        // written before that save.
        if (added > 0) state.Save(stateFile);
        return added;
    }

    /// <summary>지문을 16글자 묶음으로 나눠 보여준다.</summary>
    public static string SplitFp(string fp) =>
        string.Join(" ", Enumerable.Range(0, (fp.Length + 15) / 16)
            .Select(i => fp[(i * 16)..Math.Min(fp.Length, (i + 1) * 16)]));

    /// <summary>유지보수 시간대만 바꾼다(콘솔 명령 — 이전 값은 감사 기록에 남긴다).</summary>
    public static void MaintenanceHours(AgentPaths paths, IClock clock, string hours, Action<string> w)
    {
        string file = MonitorService.AutoFixFile(paths);
        AutoFixConfig cfg = AutoFixConfig.Load(file);
        string before = cfg.MaintenanceHours;
        cfg.MaintenanceHours = hours;
        cfg.Save(file);
        new ChangeExecutor(new CsvChangeLog(paths.ChangeLogFile, clock)).Note("유지보수 시간대", before + " → " + hours);
        w($"유지보수 시간대: {before} → {hours} (로컬 시각){(cfg.MaintenanceRepair ? "" : " — 유지보수 자동은 아직 꺼져 있음 ([도구] → 자동 복구 설정에서 켜기)")}");
    }

    /// <summary>신뢰 자동 초기화 — 모든 조치를 다시 승인받게 하고 변경 기록·알림에 남긴다.</summary>
    public static void TrustReset(AgentPaths paths, IClock clock, Action<string> w)
    {
        FixTrust trust = FixTrust.Load(paths.LogDir);
        string allowed = trust.Allowed.Count == 0 ? "없음" : string.Join(", ", trust.Allowed.Keys.Select(FixTrust.Name));
        // The allowed names are captured before the empty trust list overwrites the file, so the
        // log and alert can record what was removed.
        new FixTrust().Save(paths.LogDir);
        new ChangeExecutor(new CsvChangeLog(paths.ChangeLogFile, clock)).Note("신뢰 자동 초기화", allowed + " → 없음");
        new MonitorLog(paths.LogDir).WriteAlert(clock.Now, new MonitorAlert("TRUST_RESET", "신뢰 자동 초기화", allowed, "정보"));
        w("신뢰 자동을 초기화했습니다 (전: " + allowed + "). 다음부터 모든 조치를 다시 승인받습니다.");
    }

    /// <summary>원격 조치 서명 키를 만든다(이미 있으면 보여주기만 한다). 만든 일은 변경 기록에 남긴다.</summary>
    public static async Task AdminKeyCreateAsync(AgentPaths paths, IClock clock, Action<string> w, CancellationToken ct)
    {
        using AdminSigningKey? existing = AdminSigningKey.Open();
        // An existing key is only shown, never replaced.
        if (existing is not null) { w("이미 서명 키가 있습니다."); AdminKeyShow(existing, w); return; }
        AdminSigningKey? made = null;
        var exec = new ChangeExecutor(new CsvChangeLog(paths.ChangeLogFile, clock), false, w);
        await exec.RunAsync("원격 조치 서명 키 만들기 (Zennerix-Admin-Signing, 현재 사용자, 내보내기 불가)",
            _ => { made = AdminSigningKey.Create(); return Task.CompletedTask; }, ct);
        if (made is null) { w("서명 키를 만들지 못했습니다 (change_log.csv 참고)."); return; }
        // The new key is disposed once it has been shown.
        using (made) AdminKeyShow(made, w);
    }

    public static void AdminKeyShow(AdminSigningKey k, Action<string> w)
    {
        w("서명 키: " + k.Storage + " · Windows 사용자 " + Environment.UserName);
        w("지문: " + k.Fingerprint);
        w("서버에 등록할 줄 (서버: zennerix-server signer-add <이 줄>, 시험판: 8_서명자등록.bat 에 붙여 넣기):");
        w(ActionSigning.KeyLine(Environment.MachineName + "-" + Environment.UserName, k.PublicKey));
        w("등록한 뒤 만드는 등록 토큰에는 이 지문이 들어가, 새로 등록하는 PC는 이 키의 서명만 믿습니다.");
        w("이미 등록된 PC는 그 PC의 관리자 명령 프롬프트에서:  DravoRia remote trust " + k.Fingerprint);
    }

    /// <summary>서명 요청의 대상·조치를 보여주고 확인을 받은 뒤 이 PC 의 서명 키로 서명한다. 서명 응답을 돌려주고, 서명하지 않으면 null.</summary>
    public static string? AdminSign(string request, Func<string, bool> confirm, Action<string> w)
    {
        (ActionPayload payload, byte[] req)? parsed = ActionSigning.ParseRequest(request);
        if (parsed is null) { w("서명 요청 형식이 아닙니다 (콘솔에 나온 MTRQ1.로 시작하는 한 줄 전체를 붙여 넣으세요)."); return null; }
        (ActionPayload payload, byte[] req) = parsed.Value;
        using AdminSigningKey? key = AdminSigningKey.Open();
        if (key is null) { w("이 PC에 서명 키가 없습니다. 먼저 'admin-key create'."); return null; }
        // Only apply-plan requests carry a PC-user consent line.
        string consent = payload.Kind == "apply-plan"
            ? (Consent.Skipped(payload) ? "\nPC 사용자 승인: 생략 (긴급 — 바로 실행)" : "\nPC 사용자 승인: 필요 (2시간 안에 응답 없으면 실행 안 함)")
            : "";
        string desc = $"원격 조치 서명 요청\n\n대상 PC: {payload.DeviceName}\n조치: {ActionKinds.Korean(payload.Kind)}\n내용: {payload.Summary}{consent}" +
                      $"\n요청: {payload.IssuedBy} · {payload.IssuedAt.ToLocalTime():yyyy-MM-dd HH:mm}\n유효: {payload.ExpiresAt.ToLocalTime():yyyy-MM-dd HH:mm}까지\n\n이 내용이 맞으면 서명합니다. 서명할까요?";
        foreach (string line in desc.Split('\n')) w(line);
        // The details are printed before the expiry check so the user sees what expired. The
        // comparison is in UTC.
        if (DateTime.UtcNow > payload.ExpiresAt) { w("이미 만료된 요청입니다. 콘솔에서 다시 만드세요."); return null; }
        if (!confirm(desc)) { w("서명하지 않았습니다."); return null; }
        // Signs the raw request bytes returned by ParseRequest, not a re-serialised payload.
        string response = ActionSigning.Respond(key, req);
        w("서명 응답 (콘솔의 '서명 붙여 넣기' 칸에):");
        w(response);
        return response;
    }
}
