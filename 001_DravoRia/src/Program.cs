using DravoRia.Platform;
using Zennerix.Core.Security;
using Zennerix.Core.Planning;
using Zennerix.Core.Remote;
using Zennerix.Core.Readiness;
using Zennerix.Core.Inventory;
using Zennerix.Core.Monitoring;
using Zennerix.Core.Safety;
using Zennerix.Core.Settings;
using DravoRia;
using System.Globalization;
using System.Text.RegularExpressions;
using DravoRia.Gui;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;

/// <summary>
/// 콘솔 진입점. 인자 없이 실행하면 창 화면을 열고, 명령을 주면 콘솔에서 실행한다.
/// 명령 목록은 <c>help</c> 명령이 보여 준다. <c>service</c>(또는 Windows 서비스로 실행)는
/// 주간 점검·모니터링·백업·실시간 보안 백그라운드 서비스를 돌린다.
/// </summary>
internal class Program
{
    /// <summary>
    /// Exit codes used by the commands: 0 done or nothing to do, 1 operation failed or found
    /// nothing, 2 bad usage, 3 blocked by the engine or address change failed, 4 approval missing
    /// or install step failed, 5 RC block, probe or alert failure, 6 partial success, 7 enrollment
    /// failed.
    /// </summary>
    private static async Task<int> Main(string[] args)
    {
        // 한글 출력이 콘솔·서비스 로그 파일에서 깨지지 않도록 설정
        Console.OutputEncoding = System.Text.Encoding.UTF8;

        // 버전 표시·자식 프로세스 교체는 다른 처리보다 먼저 한다.
        if (args.Length == 1 && (args[0] is "version" or "--version"))
        {
            Console.WriteLine($"Zennerix {AgentPaths.AppVersion} · 정식판 (LORMEVAN Labs)");
            return 0;
        }
        // The swap step is handed the raw args unchanged and returns before any mode parsing, GUI
        // or host setup.
        if (args.Length > 0 && args[0] == "update-swap")
            return await UpdateClient.SwapMainAsync(args);

        // RC 안전 검증 전용: 경로 판정만 하고 결과를 표준 출력으로 낸다.
        if (args.Length == 1 && args[0] == "rc5-safety-probe")
        {
            var probePaths = new AgentPaths();
            var probeRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Zennerix_RC5_Data");
            // Adding the separator makes the prefix test match only real subfolders of the probe
            // root, not a sibling folder whose name merely begins with the same text.
            bool notUnderRc = Path.GetFullPath(probePaths.BaseDir)
                .StartsWith(Path.GetFullPath(probeRoot) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
            bool noMarker = !File.Exists(Path.Combine(AppContext.BaseDirectory, "Zennerix_RC.marker"));
            Console.WriteLine("RC_GUARD=" + (Installer.IsReleaseCandidate ? "PASS" : "FAIL"));
            Console.WriteLine("DEFAULT_PATH=" + (notUnderRc ? "PASS" : "FAIL"));
            Console.WriteLine("MARKER_ABSENT=" + (noMarker ? "PASS" : "FAIL"));
            // Exit code 0 only when all three lines print PASS; any failure gives 5.
            return (Installer.IsReleaseCandidate && notUnderRc && noMarker) ? 0 : 5;
        }

        var dryRun = args.Contains("--dry-run", StringComparer.OrdinalIgnoreCase);
        // The command is the first argument that does not start with "--", lowercased; it is null
        // when there is none. Options may come before it: "--dry-run apply 1" gives "apply". The
        // dry-run flag is taken from anywhere in args and its case is ignored.
        var mode = args.FirstOrDefault(a => !a.StartsWith("--", StringComparison.Ordinal))?.ToLowerInvariant();

        var isService = WindowsServiceHelpers.IsWindowsService();
        // && binds tighter than ||, so this means (no command and not a service) or "gui". When
        // the service control manager starts the program with no arguments, mode is null but this
        // test fails, and the service branch below runs instead.
        if (mode is null && !isService || mode == "gui")
        {
            // GUI에서 실행할 때 검은 콘솔 창이 함께 떠서 종료해도 GUI가 남아 있는 문제를 피한다.
            // 사용자가 직접 연 명령 프롬프트의 콘솔은 숨기지 않는다.
            if (ConsoleWindow.OwnedByThisProcess()) ConsoleWindow.Hide();
            GuiHost.Run();
            return 0;
        }
        if (mode == "remote-progress")
        {
            if (ConsoleWindow.OwnedByThisProcess()) ConsoleWindow.Hide();
            // The progress window reads its file from the agent's base data folder.
            GuiHost.RunRemoteProgress(RemoteProgress.FileIn(new AgentPaths().BaseDir));
            return 0;
        }
        if (mode == "enroll-file")
        {
            if (ConsoleWindow.OwnedByThisProcess()) ConsoleWindow.Hide();
            // A missing id is passed on as an empty string.
            var id = args.Skip(1).FirstOrDefault() ?? "";
            GuiHost.RunEnrollFile(id);
            return 0;
        }
        if (mode == "sign-url")
        {
            if (ConsoleWindow.OwnedByThisProcess()) ConsoleWindow.Hide();
            GuiHost.RunSignUrl(args.Skip(1).FirstOrDefault() ?? "");
            return 0;
        }
        if (mode == "help")
        {
            Console.WriteLine($"Zennerix — PC Maintenance Agent {AgentPaths.AppVersion}");
            Console.WriteLine("무료판: 아래 명령 모두 사용 가능. [서버·클라우드] 표시 명령은 회사 서버나 Zennerix 클라우드에 연결할 때 씁니다.");
            Console.WriteLine();
            Console.WriteLine("관리자 권한 명령 프롬프트에서 실행하세요 (아이콘으로 실행하면 창 화면이 열립니다):");
            Console.WriteLine("  DravoRia.exe diagnose               지금 점검 (아무것도 바꾸지 않음)");
            Console.WriteLine("  DravoRia.exe plan                   승인 대기 중인 수정 계획 보기");
            Console.WriteLine("  DravoRia.exe apply 1,3 --dry-run    모의 실행 (기록만 남김)");
            Console.WriteLine("  DravoRia.exe apply 1,3              승인한 번호만 실행 (A = 모두)");
            Console.WriteLine("  DravoRia.exe fix <이름> [--dry-run]  수정 하나를 직접 실행 (이름: Cleanup, DefenderScan, DiskScan,");
            Console.WriteLine("                                           FirewallOn, SystemRepair, ResetWU, ResetNetwork, RestorePoint)");
            Console.WriteLine("  DravoRia.exe monitor                최근 24시간 모니터링 요약과 최근 알림");
            Console.WriteLine("  DravoRia.exe manual [pc]             그림 설명서 (pc · cloud · onprem · features, 인터넷 필요 없음)");
            Console.WriteLine("  DravoRia.exe monitor test-alert     화면 알림이 뜨는지 시험 (아무것도 바꾸지 않음)");
            Console.WriteLine("  DravoRia.exe monitor test-alert --service  서비스가 알림을 보내는지 시험");
            Console.WriteLine("  DravoRia.exe report monthly [yyyy-MM]  월간 보고서 (기본: 지난달)");
            Console.WriteLine("  DravoRia.exe boot [list|status|apply 추천|revert all] --approve 이름   부팅 빠르게 하기 (시작 프로그램 끄기·되돌리기)");
            Console.WriteLine("  DravoRia.exe helper [status|power|uac|winre|av|load|sense|move|browser|restart +30|asr|logging|cfa audit|cfa on|lsa|admin|revert all] --approve 이름   설정 도우미 (전원·UAC·복구 환경·실시간 보호·과부하·저장 공간·브라우저 캐시·재시작 예약, 되돌리기)");
            Console.WriteLine("  DravoRia.exe enroll <토큰>          Zennerix 서버에 이 PC 등록 (원격 운영)  [서버·클라우드]");
            Console.WriteLine("  DravoRia.exe metrics [일] [--now]     일별 수치 (예측용) 보기·지금 기록");
            Console.WriteLine("  DravoRia.exe admin-key [create|show]  (관리자 PC) 원격 조치 서명 키  [서버·클라우드]");
            Console.WriteLine("  DravoRia.exe admin-sign <MTRQ1...>   (관리자 PC) 콘솔의 서명 요청에 서명  [서버·클라우드]");
            Console.WriteLine("  DravoRia.exe remote trust <지문>     이 PC가 믿을 원격 조치 서명자 추가  [서버·클라우드]");
            Console.WriteLine("  DravoRia.exe remote address <https://새주소:8443|파일>  서버 이전 뒤 주소 바꾸기  [서버·클라우드]");
            Console.WriteLine("  DravoRia.exe remote [status|send|leave]  서버 연결 상태·지금 보내기·연결 해제  [서버·클라우드]");
            Console.WriteLine("  DravoRia.exe autofix [status|on|off|dry|real]  미리 승인한 자동 복구 (기본 꺼짐)");
            Console.WriteLine("  DravoRia.exe recovery               증상별 복구 안내");
            Console.WriteLine("  DravoRia.exe guide [list|이름|낱말]  오류별 원인과 조치 순서 (인자 없으면 최근 점검·알림에 맞춰서)");
            Console.WriteLine("  DravoRia.exe free [status|send|request [파일]|apply <코드|파일>]  무료판 8개월 갱신 (보낼 항목을 보여 주고 동의를 받음)");
            Console.WriteLine("  DravoRia.exe incidents [list|all|show <번호>|note <번호> <글>|fixed <번호> <한 일>|resolve <번호> [메모]|learn|prevent]");
            Console.WriteLine("                       장애 관리: 발생·원인 분석·추천 수리·조치 기록·효과 학습·재발 예방 (규칙·통계, 외부 AI 없음)");
            Console.WriteLine("  DravoRia.exe health [일]             장애 기록 요약 (기본 7일: 충돌·하드웨어 오류·서비스·디스크·연결, 읽기만)");
            Console.WriteLine("  DravoRia.exe security [시간]         최근 보안 기록 요약 (기본 24시간, 읽기만)");
            Console.WriteLine("  DravoRia.exe winupdate scan          빠진 Windows 업데이트 검색 (읽기만)");
            Console.WriteLine("  DravoRia.exe winupdate install [KB…] --approve 이름   승인된 업데이트 설치 (재시작은 직접)");
            Console.WriteLine("  DravoRia.exe compliance [yyyy-MM]   월간 보안 점검 증적·협력사 확인서 (읽기만, 참고용)");
            Console.WriteLine("  DravoRia.exe readiness              사이버보험 준비도 자기 점검 보고서 (읽기만, 참고용)");
            Console.WriteLine("  DravoRia.exe inventory              자산 목록 보고서 (하드웨어·설치 프로그램, 읽기만)");
            Console.WriteLine("  DravoRia.exe apps list              업데이트 가능한 앱 목록 (winget, 설치 안 함)");
            Console.WriteLine("  DravoRia.exe apps update <1,3|A>    고른 앱만 업데이트 (확인 질문 후)");
            Console.WriteLine("  DravoRia.exe backup setup [D]       백업용 외장 드라이브 등록 (암호화 여부 확인)");
            Console.WriteLine("  DravoRia.exe backup now [--image]   지금 백업 (설정·앱 목록 + 개인 파일 [+ 시스템 이미지])");
            Console.WriteLine("  DravoRia.exe backup status          백업 상태와 이미지 확인 (읽기만)");
            Console.WriteLine("  DravoRia.exe backup verify          복원 검증: 백업 표본을 끝까지 읽어 원본과 해시 비교 (읽기만, 서비스가 매달 자동)");
            Console.WriteLine("  DravoRia.exe backup restore [폴더]  개인 파일을 바탕화면의 새 폴더로 꺼내기");
            Console.WriteLine("  DravoRia.exe backup apps            백업한 앱 목록으로 없는 앱만 다시 설치 (winget)");
            Console.WriteLine("  DravoRia.exe backup drivers         백업한 드라이버 다시 설치 (복원 지점 먼저, 새 PC·재설치 후에만)");
            Console.WriteLine("  DravoRia.exe backup key             BitLocker 복구 키 보기 (읽기만)");
            Console.WriteLine("  DravoRia.exe ai help                AI 진단: 상담·학습 사전·고장 예측·월간 보고서");
            Console.WriteLine("  DravoRia.exe security help          AI 보안: 점수·강화·판정·방어·미끼 파일·재현 시험");
            Console.WriteLine("  DravoRia.exe install                Program Files에 설치하고 PATH 등록 (어디서나 실행)");
            Console.WriteLine("  DravoRia.exe install --service      위 작업 + Windows 서비스 등록 (주간 자동 점검)");
            Console.WriteLine("  DravoRia.exe uninstall              서비스·PATH·설치 파일 제거 (점검 기록은 남김)");
            Console.WriteLine("  DravoRia.exe service                주간 자동 점검을 이 창에서 실행 (시험용)");
            Console.WriteLine("  DravoRia.exe                        (인자 없이) 창 화면 열기");
            return 0;
        }

        // A null mode only reaches this branch when running as a Windows service, because the GUI
        // branch above took every other null case.
        if (mode is null or "service")
        {
            var builder = Host.CreateApplicationBuilder(args);
            // The service name here and the event log source below share the same text.
            builder.Services.AddWindowsService(o => o.ServiceName = "DravoRia");
            builder.Services.Configure<Microsoft.Extensions.Logging.EventLog.EventLogSettings>(s =>
            {
                s.SourceName = "DravoRia";
                s.LogName = "Application";
            });
            // Each options type binds to its own configuration section under "Zennerix".
            builder.Services.Configure<AgentOptions>(builder.Configuration.GetSection("Zennerix"));
            builder.Services.Configure<MonitorOptions>(builder.Configuration.GetSection("Zennerix:Monitor"));
            builder.Services.Configure<SecurityOptions>(builder.Configuration.GetSection("Zennerix:Security"));
            builder.Services.Configure<HealthOptions>(builder.Configuration.GetSection("Zennerix:Health"));
            // 백그라운드 서비스 하나가 실패해도 나머지 서비스는 계속 돈다.
            builder.Services.Configure<Microsoft.Extensions.Hosting.HostOptions>(o =>
                o.BackgroundServiceExceptionBehavior =
                    Microsoft.Extensions.Hosting.BackgroundServiceExceptionBehavior.Ignore);
            builder.Services.AddHostedService<AgentService>();
            builder.Services.AddHostedService<MonitorService>();
            builder.Services.AddHostedService<RemoteQuickService>();
            builder.Services.AddHostedService<BackupService>();
            builder.Services.AddHostedService<RealtimeSecurityService>();
            // Run blocks until the host stops, so 0 is returned only after the service shuts down.
            builder.Build().Run();
            return 0;
        }

        var paths = new AgentPaths();
        var clock = new SystemClock();
        var engine = new AgentEngine(paths, clock, dryRun, Console.WriteLine);
        var cts = new CancellationTokenSource();
        // Setting e.Cancel keeps the process alive on Ctrl+C. Only cts is cancelled, so commands
        // that take cts.Token stop at their next check. Commands given CancellationToken.None run
        // to the end and cannot be interrupted by Ctrl+C.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };

        try
        {
            switch (mode)
            {
                case "diagnose":
                    Console.WriteLine("Zennerix 점검 중... (시스템은 바꾸지 않습니다)");
                    var diagnosis = await engine.DiagnoseAsync(cts.Token);
                    DravoRia.Commands.PrintDiagnosis(diagnosis, Console.WriteLine);
                    Console.WriteLine(DravoRia.Commands.AutoRateLine(paths, diagnosis.Results));
                    PrintPlan(diagnosis.Plan);
                    return 0;

                case "plan":
                    var saved = PlanStore.Load(paths.PlanFile);
                    if (saved is null || saved.Items.Count == 0)
                    {
                        Console.WriteLine("승인 대기 중인 수정 계획이 없습니다.");
                        return 0;
                    }
                    PrintPlan(saved);
                    return 0;

                case "apply":
                {
                    var saved2 = PlanStore.Load(paths.PlanFile);
                    if (saved2 is null || saved2.Items.Count == 0)
                    {
                        Console.WriteLine("승인 대기 중인 수정 계획이 없습니다. 먼저 diagnose를 실행하세요.");
                        return 1;
                    }
                    // Created is parsed with the current culture. If it does not match "yyyy-MM-dd
                    // HH:mm", the age warning is skipped and the plan still applies.
                    if (DateTime.TryParseExact(saved2.Created, "yyyy-MM-dd HH:mm", null,
                            DateTimeStyles.None, out var created))
                    {
                        // The cast truncates the age: a plan 7.5 days old is over the limit and is
                        // reported as "7".
                        var age = clock.Now - created;
                        if (age.TotalDays > 7)
                            Console.WriteLine($"주의: 이 계획은 {(int)age.TotalDays}일 전 점검 결과입니다. diagnose를 다시 실행하는 것이 좋습니다.");
                    }
                    var spec = args.Skip(1).FirstOrDefault(a => !a.StartsWith("--", StringComparison.Ordinal));
                    // Parse receives the item count and returns null for an empty spec or
                    // out-of-range numbers. Approved numbers are 1-based.
                    var approved = ApprovalParser.Parse(spec, saved2.Items.Count);
                    if (approved is null)
                    {
                        Console.WriteLine($"번호는 1부터 {saved2.Items.Count} 사이로 입력하세요 (예: apply 1,3 / apply A).");
                        return 2;
                    }
                    if (dryRun) Console.WriteLine("※ 모의 실행: 실제로는 아무것도 바꾸지 않고 기록만 남깁니다.");
                    var ran = await engine.ApplyAsync(saved2, approved, cts.Token);
                    // When the engine blocks the run, only its reason is printed and no per-item
                    // results are shown.
                    if (ran.Blocked is not null)
                    {
                        Console.WriteLine(ran.Blocked);
                        return 3;
                    }
                    Console.WriteLine();
                    Console.WriteLine("수정 결과");
                    foreach (var item in ran.Plan.Items)
                        Console.WriteLine($"  {item.No}. {item.Title}: {item.Status}");
                    if (ran.NeedReboot) Console.WriteLine("재부팅해야 적용되는 항목이 있습니다. 열린 작업을 저장한 뒤 직접 재부팅하세요.");
                    Console.WriteLine($"변경 기록: {paths.ChangeLogFile}");
                    return 0;
                }

                case "fix":
                {
                    var name = args.Skip(1).FirstOrDefault(a => !a.StartsWith("--", StringComparison.Ordinal));
                    // Manual returns null for an unknown name, and a missing name never gets that
                    // far, so both cases print the list of valid names.
                    var made = name is null ? null : FixPlanBuilder.Manual(name, clock.Now, AgentPaths.AppVersion);
                    if (made is null)
                    {
                        Console.WriteLine("수정 이름을 정확히 입력하세요: Cleanup, DefenderScan, DiskScan, FirewallOn, SystemRepair, ResetWU, ResetNetwork, RestorePoint");
                        return 2;
                    }
                    var fix = made.Items[0];
                    Console.WriteLine($"{fix.Title}   [위험도 {FixCatalog.Korean(fix.Risk)} · {fix.Minutes}{(fix.Reboot ? " · 재부팅 필요" : "")}]");
                    Console.WriteLine($"바뀌는 것: {fix.Change}");
                    if (dryRun)
                    {
                        Console.WriteLine("※ 모의 실행: 실제로는 아무것도 바꾸지 않고 기록만 남깁니다.");
                    }
                    else if (!Console.IsInputRedirected)
                    {
                        Console.Write("실행할까요? (Y = 실행, 그 밖의 키 = 취소): ");
                        var key = Console.ReadKey();
                        Console.WriteLine();
                        if (key.Key != ConsoleKey.Y)
                        {
                            Console.WriteLine("취소했습니다. 아무것도 바꾸지 않았습니다.");
                            return 0;
                        }
                    }
                    // A manual plan holds a single item, so number 1 is always the one to run.
                    // keepPendingPlan leaves the saved plan alone, since this plan was made here.
                    var ran = await engine.ApplyAsync(made, new[] { 1 }, cts.Token, keepPendingPlan: true);
                    if (ran.Blocked is not null)
                    {
                        Console.WriteLine(ran.Blocked);
                        return 3;
                    }
                    Console.WriteLine();
                    Console.WriteLine($"결과: {ran.Plan.Items[0].Status}");
                    if (ran.NeedReboot) Console.WriteLine("재부팅해야 적용됩니다. 열린 작업을 저장한 뒤 직접 재부팅하세요.");
                    Console.WriteLine($"변경 기록: {paths.ChangeLogFile}");
                    return 0;
                }

                case "monitor":
                    var monitorMode = args.Skip(1).FirstOrDefault(a => !a.StartsWith("--", StringComparison.Ordinal))?.ToLowerInvariant();
                    // The --service variant is checked first, so "test-alert --service" never
                    // shows a local alert. A failure gives exit code 5.
                    if (monitorMode == "test-alert" && args.Contains("--service", StringComparer.OrdinalIgnoreCase))
                        return await DravoRia.Commands.ServiceTestAlertAsync(paths, Console.WriteLine, cts.Token) ? 0 : 5;
                    if (monitorMode == "test-alert")
                    {
                        var sent = DravoRia.Platform.UserNotifier.Show(
                            "Zennerix: 알림 시험",
                            "모니터링 알림이 이렇게 표시됩니다. 실제 문제는 없습니다. (60초 뒤 자동으로 닫힘)", 60);
                        Console.WriteLine(sent
                            ? "시험 알림을 보냈습니다. 화면에 알림 창이 떴는지 확인하세요."
                            : "알림을 보내지 못했습니다 (로그인한 사용자 세션을 찾지 못함).");
                        return sent ? 0 : 5;
                    }
                    DravoRia.Commands.MonitorSummary(paths, clock, Console.WriteLine);
                    return 0;

                case "report":
                    var reportArgs = args.Skip(1).Where(a => !a.StartsWith("--", StringComparison.Ordinal)).ToList();
                    if (reportArgs.FirstOrDefault()?.ToLowerInvariant() != "monthly")
                    {
                        Console.WriteLine("사용법: DravoRia report monthly [yyyy-MM]");
                        return 2;
                    }
                    // The default is last month. A valid yyyy-MM argument overwrites reportMonth
                    // through the out parameter, and an invalid one returns 2.
                    var reportMonth = clock.Now.AddMonths(-1);
                    if (reportArgs.Count > 1 && !DateTime.TryParseExact(reportArgs[1], "yyyy-MM", null,
                            DateTimeStyles.None, out reportMonth))
                    {
                        Console.WriteLine("달은 2026-11 처럼 입력하세요.");
                        return 2;
                    }
                    var monthlyPath = engine.MonthlyReport(reportMonth);
                    Console.WriteLine($"월간 보고서를 만들었습니다: {monthlyPath}");
                    return 0;

                case "backup":
                {
                    // Options are removed, so index 1 is the optional drive letter or folder.
                    var allArgs = args.Skip(1).Where(a => !a.StartsWith("--", StringComparison.Ordinal)).ToList();
                    var bSub = allArgs.FirstOrDefault()?.ToLowerInvariant();
                    var bc = new BackupCenter(paths, clock, dryRun, Console.WriteLine);
                    if (dryRun) Console.WriteLine("※ 모의 실행: 실제로는 아무것도 바꾸지 않고 기록만 남깁니다.");
                    switch (bSub)
                    {
                        case "setup":
                            {
                                // --yes replaces every confirmation with "yes", but Prompt is
                                // still used for questions that need typed input.
                                bool yes = args.Contains("--yes", StringComparer.OrdinalIgnoreCase);
                                return (await bc.SetupAsync(allArgs.ElementAtOrDefault(1),
                                    yes ? new Func<string, bool>(_ => true) : Confirm,
                                    Prompt, cts.Token)) ? 0 : 1;
                            }
                        case "now":
                            var run = await bc.BackupAsync(true, args.Contains("--image", StringComparer.OrdinalIgnoreCase), cts.Token);
                            Console.WriteLine();
                            Console.WriteLine(run.Ran ? $"백업 결과: {run.Summary}" : run.Summary);
                            if (run.Ran) Console.WriteLine($"변경 기록: {paths.ChangeLogFile}");
                            // A backup that could not start (no target, not connected, locked) gives 1; one that ran in part gives 6.
                            return run.Ok ? 0 : run.Ran ? 6 : 1;
                        case "status":
                            await bc.StatusAsync(cts.Token);
                            return 0;
                        case "verify":
                            var drill = await bc.DrillAsync(cts.Token);
                            // No drill result gives 1, and a drill that did not pass gives 6.
                            return drill is null ? 1 : drill.Passed ? 0 : 6;
                        case "restore":
                            return (await bc.RestoreAsync(allArgs.ElementAtOrDefault(1), Confirm, cts.Token)) ? 0 : 1;
                        case "apps":
                            return (await bc.RestoreAppsAsync(Confirm, cts.Token)) ? 0 : 1;
                        case "drivers":
                            return (await bc.RestoreDriversAsync(Confirm, cts.Token)) ? 0 : 1;
                        case "key":
                            return (await bc.ShowKeyAsync(Confirm, cts.Token)) ? 0 : 1;
                        default:
                            Console.WriteLine("사용법: DravoRia backup setup [D] | now [--image] | status | verify | restore [폴더] | apps | drivers | key  (--dry-run 가능)");
                            return 2;
                    }
                }

                case "enroll":
                {
                    var token = Zennerix.Core.Remote.EnrollToken.TryParse(
                        args.Skip(1).FirstOrDefault(a => !a.StartsWith("--", StringComparison.Ordinal)));
                    if (token is null)
                    {
                        Console.WriteLine("사용법: DravoRia enroll <서버에서 받은 MTR1. 토큰>");
                        return 2;
                    }
                    Console.WriteLine($"서버 {token.ServerUrl} 에 이 PC를 등록합니다.");
                    Console.WriteLine("보내는 것: 점수·위험/주의 항목·백업 날짜·알림 (파일 내용·비밀번호·BitLocker 키는 보내지 않음)");
                    // Dry run and --yes both skip the question. With redirected input and neither
                    // of them set, Confirm returns false and enrollment is cancelled.
                    if (!dryRun && !args.Contains("--yes", StringComparer.OrdinalIgnoreCase) && !Confirm("진행할까요?"))
                    {
                        Console.WriteLine("취소했습니다.");
                        return 0;
                    }
                    var app = new Zennerix.Core.Safety.ChangeExecutor(new Zennerix.Core.Safety.CsvChangeLog(paths.ChangeLogFile, clock), dryRun, Console.WriteLine);
                    try
                    {
                        var joined = await DravoRia.Platform.RemoteAgent.EnrollAsync(paths, app, clock, token, Console.WriteLine, cts.Token);
                        // In dry run the result is not printed and no first report is sent.
                        if (dryRun) return 0;
                        // Integer division: a 90-second heartbeat is shown as 1 minute, and
                        // anything under 60 seconds as 0.
                        Console.WriteLine($"등록됨: 기기 ID {joined.DeviceId}. 서비스가 {joined.HeartbeatSeconds / 60}분마다 상태를 보냅니다.");
                        // 바로 한 번 보내 본다 (등록이 끝났다는 확인).
                        var first = await DravoRia.Platform.RemoteAgent.TickAsync(paths, clock, cts.Token, force: true);
                        Console.WriteLine($"지금 한 번 보내기: {first}");
                    }
                    catch (Zennerix.Core.Remote.RemoteException ex)
                    {
                        Console.WriteLine("등록 실패: " + ex.Message);
                        return 7;
                    }
                    return 0;
                }

                case "metrics":
                {
                    // Recording happens before reading the store, so a row written by --now
                    // appears in the table below. It uses the default service list from a new
                    // HealthOptions, not the configured one.
                    if (args.Contains("--now", StringComparer.OrdinalIgnoreCase))
                        Console.WriteLine(DravoRia.Platform.DailyMetricsCollector.CollectIfDue(paths, clock.Now,
                            new Zennerix.Core.Monitoring.HealthOptions().Services, out var wrote)
                            ? "기록함: " + wrote : "오늘 기록이 이미 있습니다.");
                    // Days are clamped to 1..400, and non-numeric or missing input gives 7. For
                    // example, 0 becomes 1 and 1000 becomes 400.
                    var days = int.TryParse(args.Skip(1).FirstOrDefault(a => !a.StartsWith("--", StringComparison.Ordinal)), out var d) ? Math.Clamp(d, 1, 400) : 7;
                    var all = new DailyMetricsStore(paths.LogDir).ReadAll();
                    // The most recent days are chosen by sorting day text in descending ordinal
                    // order, then turned back to ascending for display. This assumes day text
                    // sorts in date order.
                    var shown = all.Select(m => m.Day).Distinct(StringComparer.Ordinal)
                        .OrderByDescending(d => d, StringComparer.Ordinal).Take(days).OrderBy(d => d, StringComparer.Ordinal).ToList();
                    Console.WriteLine($"일별 수치: 모두 {all.Select(m => m.Day).Distinct(StringComparer.Ordinal).Count()}일치 (최근 {shown.Count}일 표시, 파일 Logs\\daily_metrics.csv)");
                    foreach (var key in all.Where(m => shown.Contains(m.Day)).Select(m => m.Key)
                        .Distinct(StringComparer.Ordinal).OrderBy(k => k, StringComparer.Ordinal))
                    {
                        // An empty cell prints "-". Values use invariant "0.##", so 3.14159 prints
                        // "3.14" and 2 prints "2".
                        string cell(string d) => (all.FirstOrDefault(m => m.Day == d && m.Key == key)?.Value
                            .ToString("0.##", CultureInfo.InvariantCulture)) ?? "-";
                        // Labels are padded to 28 characters so the day columns line up. A longer
                        // label shifts its own row.
                        Console.WriteLine("  " + Zennerix.Core.Monitoring.MetricKeys.Label(key).PadRight(28) + " " + string.Join("  ", shown.Select(cell)));
                    }
                    if (shown.Count > 0) Console.WriteLine("  날짜: " + string.Join(", ", shown));
                    return 0;
                }

                case "admin-key":
                {
                    // The subcommand defaults to "show". Anything other than "create" opens the
                    // existing key.
                    var sub = args.Skip(1).FirstOrDefault()?.ToLowerInvariant() ?? "show";
                    if (sub == "create")
                        await DravoRia.Commands.AdminKeyCreateAsync(paths, clock, Console.WriteLine, cts.Token);
                    else
                        using (var key = AdminSigningKey.Open())
                        {
                            if (key is null) { Console.WriteLine("서명 키가 없습니다. 만들려면: DravoRia admin-key create"); return 1; }
                            DravoRia.Commands.AdminKeyShow(key, Console.WriteLine);
                        }
                    return 0;
                }

                case "admin-sign":
                {
                    var request = args.Skip(1).FirstOrDefault(a => !a.StartsWith("--", StringComparison.Ordinal));
                    if (request is null) { Console.Write("서명 요청(MTRQ1.)을 붙여 넣으세요: "); request = Console.ReadLine(); }
                    // When input ends, ReadLine returns null and an empty request is passed. A
                    // null result from AdminSign gives exit 1.
                    return DravoRia.Commands.AdminSign(request ?? "", q => Confirm("서명할까요?"), Console.WriteLine) is null ? 1 : 0;
                }

                case "remote":
                {
                    var sub = args.Skip(1).FirstOrDefault(a => !a.StartsWith("--", StringComparison.Ordinal))?.ToLowerInvariant() ?? "status";
                    switch (sub)
                    {
                        case "trust-new":
                            var pending = DravoRia.Commands.NewSigners(paths);
                            if (pending.Count == 0) { Console.WriteLine("새 원격 서명자가 없습니다."); break; }
                            // Any non-empty --approve value trusts every pending signer without a
                            // question and is recorded as the approver. Without it, each signer
                            // needs a Y.
                            int oi = Array.IndexOf(args, "--approve");
                            var approveArg = oi >= 0 && oi + 1 < args.Length ? args[oi + 1] : "";
                            var chosen = new List<string>();
                            foreach (var (fp, label, _) in pending)
                            {
                                Console.WriteLine($"새 서명자: {label}\n  지문: {DravoRia.Commands.SplitFp(fp)}");
                                if (approveArg.Length > 0 || Confirm("콘솔 서명자 화면의 지문과 같으면 믿습니다. 믿을까요?")) chosen.Add(fp);
                            }
                            // The approver recorded is the --approve value, or the current Windows
                            // user name when the signers were confirmed by keyboard.
                            int added = DravoRia.Commands.TrustSigners(paths, clock, chosen,
                                approveArg.Length > 0 ? approveArg : Environment.UserName, Console.WriteLine);
                            return added > 0 ? 0 : 1;
                        case "trust":
                        {
                            string? fp = args.Skip(2).FirstOrDefault()?.Trim().ToLowerInvariant();
                            var state = Zennerix.Core.Remote.RemoteState.Load(DravoRia.Platform.RemoteAgent.StateFile(paths));
                            if (state is null) { Console.WriteLine("서버에 연결돼 있지 않습니다."); return 1; }
                            // The fingerprint is trimmed and lowercased before the test, so it
                            // must be exactly 64 hex digits in either case.
                            if (fp is null || fp.Length != 64 || !fp.All(System.Uri.IsHexDigit))
                            { Console.WriteLine("사용법: remote trust <지문 64자>"); return 2; }
                            if (!Confirm($"이 서명자의 원격 조치를 믿습니다: {fp}\n진행할까요?"))
                            { Console.WriteLine("취소했습니다."); break; }
                            // Fingerprints are stored lowercased, so the exact Contains check
                            // prevents duplicates.
                            if (!state.TrustedSigners.Contains(fp)) state.TrustedSigners.Add(fp);
                            state.Save(DravoRia.Platform.RemoteAgent.StateFile(paths));
                            // This path does not look at --dry-run: after a Y, the signer is saved
                            // and the change log entry is written with dry run off.
                            new Zennerix.Core.Safety.ChangeExecutor(new Zennerix.Core.Safety.CsvChangeLog(paths.ChangeLogFile, clock), false, null)
                                .Note("원격 조치 서명자 추가 (PC에서 직접)", fp);
                            Console.WriteLine("추가했습니다.");
                            break;
                        }
                        case "address":
                        {
                            var raw = args.Skip(2).FirstOrDefault() ?? "";
                            // The argument may be either the address itself or a path to a file
                            // holding it. File text is trimmed so a trailing newline does not end
                            // up in the address.
                            var locator = File.Exists(raw) ? File.ReadAllText(raw).Trim() : raw;
                            return (await DravoRia.Platform.RemoteAgent.ChangeAddressAsync(
                                paths, clock, locator, q => Confirm(q), Console.WriteLine, cts.Token)) ? 0 : 3;
                        }
                        case "status": DravoRia.Platform.RemoteAgent.Status(paths, Console.WriteLine); break;
                        case "send":
                            var r = await DravoRia.Platform.RemoteAgent.TickAsync(paths, clock, cts.Token, force: true);
                            Console.WriteLine(r ?? "서버에 연결돼 있지 않습니다.");
                            break;
                        case "leave":
                            if (dryRun || args.Contains("--yes", StringComparer.OrdinalIgnoreCase) || Confirm("서버 연결을 해제하고 기기 키를 지웁니다. 다시 연결하려면 새 등록 토큰이 필요합니다. 진행할까요?"))
                                await DravoRia.Platform.RemoteAgent.LeaveAsync(paths, new Zennerix.Core.Safety.ChangeExecutor(new Zennerix.Core.Safety.CsvChangeLog(paths.ChangeLogFile, clock), dryRun, Console.WriteLine), Console.WriteLine, cts.Token);
                            else Console.WriteLine("취소했습니다.");
                            break;
                        default:
                            Console.WriteLine("사용법: remote [status|send|leave]");
                            return 2;
                    }
                    return 0;
                }

                case "autofix":
                {
                    var sub = args.Skip(1).FirstOrDefault(a => !a.StartsWith("--", StringComparison.Ordinal))?.ToLowerInvariant() ?? "status";
                    // on, off, dry and real fall through to the save below; every other subcommand
                    // returns before it and changes nothing. "dry" turns the feature on in dry
                    // mode, while "real" only clears dry mode and leaves Enabled as it was.
                    var c = AutoFixConfig.Load(MonitorService.AutoFixFile(paths));
                    switch (sub)
                    {
                        case "on": c.Enabled = true; break;
                        case "off": c.Enabled = false; break;
                        case "dry": c.Enabled = true; c.DryRun = true; break;
                        case "real": c.DryRun = false; break;
                        case "hours":
                        {
                            // 점검 허용 시간대
                            var hours = MaintenanceRules.Normalize(string.Join(",",
                                args.Skip(2).Where(a => !a.StartsWith("--", StringComparison.Ordinal))));
                            if (hours is null)
                            {
                                Console.WriteLine("시간대 형식: 시작-끝 (0~24시, 칸마다 12시간 이하, 최대 4칸) 예) autofix hours 12-13,19-23 · 22-6");
                                return 2;
                            }
                            DravoRia.Commands.MaintenanceHours(paths, clock, hours, Console.WriteLine);
                            return 0;
                        }
                        case "trust-reset":
                        {
                            DravoRia.Commands.TrustReset(paths, clock, Console.WriteLine);
                            return 0;
                        }
                        case "status":
                            DravoRia.Commands.AutoFixStatus(paths, Console.WriteLine);
                            return 0;
                        default:
                            Console.WriteLine("사용법: autofix [status|on|off|dry|real|hours 12-13,19-23|trust-reset]");
                            return 2;
                    }
                    // This is reached only by on, off, dry and real.
                    DravoRia.Commands.SaveAutoFix(paths, clock, c, Console.WriteLine);
                    return 0;
                }

                case "manual":
                {
                    // Subcommand names are matched case-sensitively and are not lowercased, unlike
                    // most commands.
                    string sub = args.Skip(1).FirstOrDefault(a => !a.StartsWith("--", StringComparison.Ordinal)) ?? "pc";
                    if (sub != "pc" && sub != "cloud" && sub != "onprem" && sub != "features" && sub != "index")
                    {
                        Console.WriteLine("사용법: manual [pc|cloud|onprem|features|index]");
                        return 2;
                    }
                    var exe = typeof(DravoRia.Gui.MainForm).Assembly;
                    // The resource name must match the one the build embeds; when it is missing,
                    // the command stops with 1.
                    using var zip = exe.GetManifestResourceStream("DravoRia.manual.zip");
                    if (zip is null)
                    {
                        Console.WriteLine("이 프로그램에 그림 설명서가 들어 있지 않습니다. 웹: https://solbilabs.example/manual");
                        return 1;
                    }
                    // The pack is unpacked under the local application data Help folder, and the
                    // app version is passed along with it.
                    var dir = Zennerix.Core.Help.ManualPack.Unpack(zip,
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            "Zennerix", "Help"), AgentPaths.AppVersion);
                    string path = Path.Combine(dir, sub + ".html");
                    Console.WriteLine("설명서: " + path);
                    Console.WriteLine("그림: " + Directory.GetFiles(Path.Combine(dir, "img"), "*.webp").Length
                        + "개 · 웹: https://solbilabs.example/manual");
                    Console.WriteLine("브라우저로 열려면 위 파일을 더블클릭하거나, Zennerix 창의 도움말에서 여세요.");
                    // 자동으로 열지 않는다.
                    return File.Exists(path) ? 0 : 1;
                }

                case "timeline":
                {
                    // Days are clamped to 1..365, with 30 when missing or not a number.
                    var n = int.TryParse(args.Skip(1).FirstOrDefault(), out var d) ? Math.Clamp(d, 1, 365) : 30;
                    var path = DravoRia.Commands.TimelineReport(paths, clock, n);
                    Console.WriteLine($"조치 이력 보고서: {path}");
                    return 0;
                }

                case "settings":
                {
                    var sc = new DravoRia.SettingsCenter(paths, clock, Console.WriteLine);
                    // Where with an index counts positions in args.Skip(1), so args[i] is the
                    // argument just before a in args. This drops the value that follows --approve.
                    // For example, with "settings set a=1 --approve name", the token "name" sits
                    // at i = 3 and args[3] is "--approve", so "name" is left out of tokens.
                    var tokens = args.Skip(1).Where((a, i) => !a.StartsWith("--", StringComparison.Ordinal)
                        && args[i] != "--approve").ToList();
                    int oi = Array.IndexOf(args, "--approve");
                    var approveArg = oi >= 0 && oi + 1 < args.Length ? args[oi + 1] : "";
                    var cur = sc.Current();
                    var sub = tokens.FirstOrDefault() ?? "status";

                    // proposed stays null for status, for an unknown subcommand and for an unknown
                    // preset name; the last two lead to the usage message.
                    Dictionary<string, string>? proposed = sub switch
                    {
                        "status" => null,
                        "preset" when tokens.Count > 1 && SettingsBoard.Presets.Contains(tokens[1]) => SettingsBoard.ApplyPreset(tokens[1], cur),
                        "set" => tokens.Skip(1).Select(x => x.Split('=', 2))
                            .Where(x => x.Length == 2).Aggregate(new Dictionary<string, string>(cur), (d, x) => { d[x[0]] = x[1]; return d; }),
                        "revert" => sc.Previous(),
                        _ => null
                    };
                    if (sub == "status")
                    {
                        foreach (var d in SettingsBoard.Defs.Where(d => cur.ContainsKey(d.Id)))
                            Console.WriteLine($"  {d.Id,-14} {d.Group} · {d.Title}: {cur[d.Id]}");
                        var proposal = DravoRia.SettingsCenter.LoadProposal(paths);
                        if (proposal is not null) Console.WriteLine($"회사 콘솔 제안: '{proposal.Preset}' ({proposal.By}) — {proposal.Answer ?? "답하지 않음"}");
                        return 0;
                    }
                    if (proposed is null)
                    {
                        Console.WriteLine("사용법: settings [status | preset 권장|조심|수동만 | set 키=값 ... | revert] --approve 이름");
                        return 2;
                    }
                    // No change is made without an approver name; exit code 4 marks the missing
                    // approval.
                    if (string.IsNullOrWhiteSpace(approveArg))
                    {
                        Console.WriteLine("설정을 바꾸려면 --approve 이름 을 붙이세요 (변경 기록에 남음).");
                        return 4;
                    }
                    var changedKeys = await sc.ApplyAsync(proposed, approveArg,
                        sub == "preset" ? $"묶음 '{tokens[1]}'" : sub == "revert" ? "직전 설정으로 되돌리기" : "직접 설정");
                    foreach (var choice in changedKeys) Console.WriteLine("  " + choice);
                    // Exit code 1 when nothing actually changed.
                    return changedKeys.Count > 0 ? 0 : 1;
                }

                case "recovery":
                    DravoRia.Commands.RecoveryGuide(Console.WriteLine);
                    return 0;

                case "guide":
                {
                    string all = string.Join(" ", args.Skip(1).Where(a => !a.StartsWith("--", StringComparison.Ordinal)));
                    DravoRia.Commands.Guide(paths, clock, all.Length == 0 ? null : all, Console.WriteLine);
                    return 0;
                }

                case "free":
                {
                    string inline = "";
                    // This uses the same index shift as the settings command: args[i] is the
                    // argument before a, so the value after --approve is dropped. --stats,
                    // --no-stats and the ask options are the only options kept, so they reach
                    // FreeAsync along with the subcommand words.
                    var rest = args.Skip(1).Where((a, i) => (!a.StartsWith("--", StringComparison.Ordinal)
                        || a is "--stats" or "--no-stats" or "--months" or "--name" or "--contact" or "--message") && args[i] != "--approve").ToArray();
                    int idx = Array.IndexOf(args, "--approve");
                    inline = idx >= 0 && idx + 1 < args.Length ? args[idx + 1].Trim() : "";
                    // The question is always printed. An --approve value counts as consent and is
                    // echoed; otherwise a Y is required, and redirected input means no.
                    return await DravoRia.Commands.FreeAsync(paths, clock, rest, Console.WriteLine, q =>
                    {
                        Console.WriteLine(q);
                        if (inline.Length > 0) { Console.WriteLine("동의: " + inline + " (--approve)"); return true; }
                        return Confirm("위 내용을 보내는 데 동의합니까?");
                    }, cts.Token);
                }

                case "incident":
                case "incidents":
                {
                    var isub = args.Skip(1).Where(a => !a.StartsWith("--", StringComparison.Ordinal)).ToArray();
                    return DravoRia.Commands.Incidents(paths, clock, isub, Console.WriteLine);
                }

                case "readiness":
                case "insurance":
                {
                    // 사이버보험 준비도 자기 점검 보고서 (읽기만).
                    var (items, summary) = DravoRia.ReadinessCenter.Report(paths, clock.Now);
                    DravoRia.ReadinessCenter.Print(items, summary, Console.WriteLine);
                    return 0;
                }

                case "compliance":
                {
                    // 월간 보안 점검 증적 (읽기만).
                    string month = args.Skip(1).FirstOrDefault(a => Regex.IsMatch(a, @"^\d{4}-\d{2}$"))
                        ?? clock.Now.ToString("yyyy-MM");
                    int ci = Array.IndexOf(args, "--company");
                    string company = ci >= 0 && ci + 1 < args.Length ? args[ci + 1] : "";
                    if (Zennerix.Core.Readiness.ComplianceReport.MonthRange(month) is null)
                    {
                        Console.WriteLine("사용법: compliance [yyyy-MM] [--company 회사명]");
                        return 2;
                    }
                    // This is passed CancellationToken.None instead of cts.Token. Because Ctrl+C
                    // is swallowed above, the report always runs to completion.
                    var (checks, evidence, reportFile) = await DravoRia.ComplianceCenter.ReportAsync(paths, clock.Now, month, company, CancellationToken.None);
                    DravoRia.ComplianceCenter.Print(checks, evidence, reportFile, Console.WriteLine);
                    return 0;
                }

                case "winupdate":
                {
                    // Windows 업데이트 (읽기만 / 승인한 업데이트 설치).
                    var wsub = args.Skip(1).Where((a, i) => !a.StartsWith("--", StringComparison.Ordinal) && args[i] != "--approve").ToArray();
                    string wsel = wsub.FirstOrDefault() ?? "scan";
                    if (wsel == "scan")
                    {
                        Console.WriteLine("Windows 업데이트 검색 중 (몇 분 걸릴 수 있음, 설치하지 않음)...");
                        var cache = await WindowsUpdateCenter.ScanAsync(paths, CancellationToken.None);
                        WindowsUpdateCenter.Print(cache, Console.WriteLine);
                        return 0;
                    }
                    if (wsel == "install")
                    {
                        int oi = Array.IndexOf(args, "--approve");
                        string wa = oi >= 0 && oi + 1 < args.Length ? args[oi + 1] : "";
                        if (string.IsNullOrWhiteSpace(wa))
                        { Console.WriteLine("설치하려면 --approve 이름 을 붙이세요 (변경 기록에 남음)."); return 4; }
                        // Only tokens of the form KB followed by 6 to 8 digits are kept, in any
                        // case. Other tokens are dropped without notice, so a list of nothing but
                        // bad numbers arrives as an empty list.
                        var kbs = wsub.Skip(1).Where(k => System.Text.RegularExpressions.Regex.IsMatch(
                            k, @"^KB\d{6,8}$", RegexOptions.IgnoreCase)).ToList();
                        var executor = new Zennerix.Core.Safety.ChangeExecutor(new Zennerix.Core.Safety.CsvChangeLog(paths.ChangeLogFile, clock), dryRun, Console.WriteLine);
                        var (ok, msg) = await WindowsUpdateCenter.InstallAsync(executor, kbs, CancellationToken.None);
                        Console.WriteLine(msg.Length > 0 ? msg : (ok ? "완료" : "설치하지 못했습니다"));
                        // Scanning again after a successful install refreshes the cached scan that
                        // other commands read.
                        if (ok) await WindowsUpdateCenter.ScanAsync(paths, CancellationToken.None);
                        return ok ? 0 : 1;
                    }
                    Console.WriteLine("사용법: winupdate scan | winupdate install [KB번호 ...] --approve 이름");
                    return 2;
                }

                case "boot":
                {
                    // 부팅 빠르게 하기 — 시작 프로그램 목록 / 추천 끄기 / 되돌리기.
                    var argsList = args.Skip(1).Where((a, i) => !a.StartsWith("--", StringComparison.Ordinal)
                        && args[i] != "--approve").ToArray();
                    string sub = argsList.FirstOrDefault() ?? "list";
                    var center = new DravoRia.BootCenter(paths, clock, dryRun, Console.WriteLine);
                    if (sub == "list") { center.Print(center.Candidates()); return 0; }
                    if (sub == "status") { center.Status(); return 0; }

                    int oi = Array.IndexOf(args, "--approve");
                    string approve = oi >= 0 && oi + 1 < args.Length ? args[oi + 1] : "";
                    // Approval is checked only for apply and revert. Any other subcommand falls
                    // through to the usage text.
                    if ((sub == "apply" || sub == "revert") && string.IsNullOrWhiteSpace(approve))
                    {
                        Console.WriteLine("바꾸려면 --approve 이름 을 붙이세요 (변경 기록에 남음).");
                        return 4;
                    }
                    if (sub == "apply")
                    {
                        var all = center.Candidates();
                        var pick = Zennerix.Core.Changes.BootHelper.Pick(all, argsList.ElementAtOrDefault(1) ?? "추천");
                        Console.WriteLine($"끌 항목 {pick.Count}개: " + string.Join(", ", pick.Select(p => p.Entry.Name)));
                        int off = await center.ApplyAsync(pick, approve, CancellationToken.None);
                        // The result counts as success when at least one entry was turned off, in
                        // dry run, or when nothing matched the pick.
                        return off > 0 || dryRun || pick.Count == 0 ? 0 : 1;
                    }
                    if (sub == "revert")
                    {
                        // With "all", the pick is null, which reverts everything. Tokens that are
                        // not numbers become -1, which matches no entry.
                        var pick = (argsList.ElementAtOrDefault(1) ?? "all") == "all" ? null :
                            argsList.ElementAtOrDefault(1)!.Split(',', StringSplitOptions.RemoveEmptyEntries)
                                .Select(x => int.TryParse(x.Trim(), out var n) ? n : -1).ToHashSet();
                        int back = await center.RevertAsync(pick, approve, CancellationToken.None);
                        return back > 0 || dryRun ? 0 : 1;
                    }
                    Console.WriteLine("사용법: boot [list|status] | boot apply <추천|번호,번호> --approve 이름 | boot revert <all|번호,번호> --approve 이름");
                    return 2;
                }

                case "helper":
                {
                    // Because the index is shifted by Skip(1), args[i] is the preceding argument.
                    // Any value that follows --approve or --to is therefore dropped from hargs,
                    // and the positional indexes below only count subcommand words.
                    var hargs = args.Skip(1).Where((a, i) => !a.StartsWith("--", StringComparison.Ordinal)
                        && args[i] != "--approve" && args[i] != "--to").ToArray();
                    string hsub = hargs.FirstOrDefault() ?? "status";
                    var center = new SettingCenter(paths, clock, dryRun, Console.WriteLine);
                    if (hsub == "status") { center.Status(); return 0; }
                    // The list views here and below are read-only and run before the approval
                    // check, so they need no --approve.
                    if (hsub == "load" && (hargs.ElementAtOrDefault(1) ?? "list") == "list")
                    {
                        var rows = await SettingCenter.LoadCandidatesAsync(CancellationToken.None, null);
                        Console.WriteLine("CPU·메모리 상위 프로그램 (1초 측정, 읽기만) — 번호 · 추천 · 이름 · 사용량");
                        foreach (var c in rows)
                            Console.WriteLine($"  {c.No,2}. [{(c.Advice == Zennerix.Core.Changes.LoadAdvice.Close ? "닫기 추천" : c.Advice == Zennerix.Core.Changes.LoadAdvice.Keep ? "잠금·그대로" : "선택")}] {c.Proc.Name} — {c.Reason}");
                        Console.WriteLine("닫기: helper load close 추천 --approve 이름  또는  helper load close 1,3 --approve 이름   (창 닫기 요청만, 강제 종료 없음)");
                        return 0;
                    }
                    if (hsub == "move" && (hargs.ElementAtOrDefault(1) ?? "list") == "list")
                    {
                        Console.WriteLine("사용자 폴더(다운로드·바탕 화면·동영상)의 큰 파일 (500MB 이상, 읽기만) — 번호 · 추천 · 이름 · 정보");
                        foreach (var m in SettingCenter.BigFiles(DateTime.UtcNow))
                            Console.WriteLine($"  {m.No,2}. [{(m.Advice == Zennerix.Core.Changes.MoveAdvice.Move ? "옮기기 추천" : m.Advice == Zennerix.Core.Changes.MoveAdvice.Keep ? "잠금·그대로" : "선택")}] {Path.GetFileName(m.File.Path)} — {m.Reason}");
                        Console.WriteLine("옮길 수 있는 드라이브: " + string.Join(", ", SettingCenter.Drives().Where(d => d.Fixed && !d.System).Select(d => $"{d.Letter}: (여유 {Zennerix.Core.Changes.SpaceHelper.Size(d.FreeBytes)})")));
                        Console.WriteLine("옮기기: helper move 추천 --approve 이름  또는  helper move 1,3 [--to D] --approve 이름   (지우지 않음 · 되돌리기 가능)");
                        return 0;
                    }
                    if (hsub == "browser" && (hargs.ElementAtOrDefault(1) ?? "list") == "list")
                    {
                        foreach (var b in SettingCenter.BrowserCaches())
                            Console.WriteLine($"  {b.Name}: 캐시 {Zennerix.Core.Changes.SpaceHelper.Size(b.Bytes)} (폴더 {b.Dirs.Count}개){(b.Open ? " — 열려 있음 (닫아야 비울 수 있음)" : "")}");
                        Console.WriteLine("비우기: helper browser clean all --approve 이름  (캐시만 · 방문 기록·쿠키·암호 그대로)");
                        return 0;
                    }
                    if (hsub == "asr" && (hargs.ElementAtOrDefault(1) ?? "status") == "status")
                    { center.AsrPrint(); return 0; }
                    if (hsub == "exclusions" && (hargs.ElementAtOrDefault(1) ?? "list") == "list")
                    {
                        var risky = SettingCenter.RiskyExclusions();
                        Console.WriteLine(risky.Count != 0 ? $"위험한 백신 검사 제외 {risky.Count}개:" : "위험한 백신 검사 제외: 없음");
                        foreach (var (entry, why) in risky)
                            Console.WriteLine("  - " + entry + " — " + why);
                        Console.WriteLine("빼기: helper exclusions remove --approve 이름  (위험한 것만 · 되돌리기 가능)");
                        return 0;
                    }
                    if (hsub == "cfa" && (hargs.ElementAtOrDefault(1) ?? "status") == "status")
                    { center.CfaPrint(); return 0; }
                    // Every other helper subcommand changes the system, so from here on an
                    // approver name is required.
                    int oi = Array.IndexOf(args, "--approve");
                    string approve = oi >= 0 && oi + 1 < args.Length ? args[oi + 1] : "";
                    if (string.IsNullOrWhiteSpace(approve))
                    {
                        Console.WriteLine("바꾸려면 --approve 이름 을 붙이세요 (변경 기록에 남음).");
                        return 4;
                    }
                    switch (hsub)
                    {
                        case "power": return (await center.PowerApplyAsync(approve, CancellationToken.None)) || dryRun ? 0 : 1;
                        case "uac": return (await center.UacApplyAsync(approve, CancellationToken.None)) || dryRun ? 0 : 1;
                        case "winre": return (await center.WinReApplyAsync(approve, CancellationToken.None)) || dryRun ? 0 : 1;
                        case "av": return (await center.AvApplyAsync(approve, CancellationToken.None)) || dryRun ? 0 : 1;
                        case "qmr": return (await center.QmrApplyAsync(approve, CancellationToken.None)) || dryRun ? 0 : 1;
                        case "sense": return (await center.SenseApplyAsync(approve, CancellationToken.None)) || dryRun ? 0 : 1;
                        case "logging": return (await center.LoggingApplyAsync(approve, CancellationToken.None)) || dryRun ? 0 : 1;
                        case "lsa": return (await center.LsaApplyAsync(approve, CancellationToken.None)) || dryRun ? 0 : 1;
                        case "admin": return (await center.AdminApplyAsync(approve, CancellationToken.None)) || dryRun ? 0 : 1;
                        case "cfa":
                            // An unknown cfa mode breaks out of the switch to the usage text
                            // instead of applying anything.
                            if (hargs.ElementAtOrDefault(1) is not ("audit" or "on")) break;
                            return (await center.CfaApplyAsync(hargs[1] == "on" ? Zennerix.Core.Changes.CfaMode.On : Zennerix.Core.Changes.CfaMode.Audit,
                                approve, CancellationToken.None)) || dryRun ? 0 : 1;
                        case "exclusions":
                            if ((hargs.ElementAtOrDefault(1) ?? "list") != "remove") break;
                            return (await center.ExclusionsApplyAsync(approve, CancellationToken.None)) || dryRun ? 0 : 1;
                        case "asr":
                        {
                            if ((hargs.ElementAtOrDefault(1) ?? "status") != "apply") break;
                            string amode = hargs.ElementAtOrDefault(2) ?? "추천";
                            var rules = center.AsrList();
                            // Numbers refer to the 1-based positions of AsrList. Non-numeric
                            // tokens become -1, and a missing list means "use the advice".
                            var tokens = hargs.ElementAtOrDefault(3)?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(x => int.TryParse(x, out var n) ? n : -1).ToHashSet();
                            var chosen = new List<(Zennerix.Core.Changes.AsrRule, Zennerix.Core.Changes.AsrMode)>();
                            for (int i2 = 0; i2 < rules.Count; i2++)
                            {
                                var advice = Zennerix.Core.Changes.AsrHelper.Advise(rules[i2], center.AsrAuditDays(rules[i2].Rule.Id));
                                // Explicit numbers pick rules by their 1-based list position
                                // whatever the advice says. Without numbers, only rules advised BlockNow
                                // or StartAudit are picked.
                                bool pick = tokens is not null ? tokens.Contains(i2 + 1)
                                    : advice is Zennerix.Core.Changes.AsrAdvice.BlockNow or Zennerix.Core.Changes.AsrAdvice.StartAudit;
                                if (!pick) continue;
                                // "추천" and any unknown mode follow the advice: BlockNow becomes Block
                                // and everything else becomes Audit. Only "audit" and "block"
                                // override it.
                                var desired = amode switch
                                {
                                    "audit" => Zennerix.Core.Changes.AsrMode.Audit,
                                    "block" => Zennerix.Core.Changes.AsrMode.Block,
                                    _ => advice == Zennerix.Core.Changes.AsrAdvice.BlockNow ? Zennerix.Core.Changes.AsrMode.Block : Zennerix.Core.Changes.AsrMode.Audit
                                };
                                // A rule whose advice is KeepAudit is never switched to Block, even
                                // when it was picked by number or "block" was asked for. Such a
                                // rule is still added when the wanted mode is Audit. With "block",
                                // a KeepAudit rule is skipped and the printed count is lower by
                                // one.
                                if (advice != Zennerix.Core.Changes.AsrAdvice.KeepAudit || desired != Zennerix.Core.Changes.AsrMode.Block)
                                    chosen.Add((rules[i2].Rule, desired));
                            }
                            Console.WriteLine($"바꿀 규칙 {chosen.Count}개");
                            return (await center.AsrApplyAsync(chosen, approve, CancellationToken.None)) > 0 || dryRun || chosen.Count == 0 ? 0 : 1;
                        }
                        case "restart":
                            return (await center.RestartScheduleAsync(hargs.ElementAtOrDefault(1) ?? "", approve, CancellationToken.None)) is not null || dryRun ? 0 : 1;
                        case "browser":
                        {
                            if ((hargs.ElementAtOrDefault(1) ?? "list") != "clean") break;
                            var targets = SettingCenter.BrowserCaches();
                            var names = (hargs.ElementAtOrDefault(2) ?? "all") == "all"
                                ? targets.Select(b => b.Name).ToList()
                                : (hargs.ElementAtOrDefault(2) ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
                            long reclaimed = await center.BrowserCleanAsync(names, approve, CancellationToken.None);
                            Console.WriteLine($"비운 크기 합계: {Zennerix.Core.Changes.SpaceHelper.Size(reclaimed)}");
                            // The result counts as success when some bytes were freed, in dry run,
                            // or when every cache was already empty.
                            return reclaimed > 0 || dryRun || targets.All(b => b.Bytes == 0) ? 0 : 1;
                        }
                        case "move":
                        {
                            var files = SettingCenter.BigFiles(DateTime.UtcNow);
                            string tok = hargs.ElementAtOrDefault(1) ?? "추천";
                            // Each token may be a list number or a file name compared
                            // case-insensitively. Files advised Keep are never moved, even when
                            // named.
                            var pick = tok == "추천" ? null : tok.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                            var chosen = files.Where(c => c.Advice != Zennerix.Core.Changes.MoveAdvice.Keep &&
                                (pick is not null ? pick.Any(t => (int.TryParse(t, out var n) && n == c.No) || string.Equals(t, Path.GetFileName(c.File.Path), StringComparison.OrdinalIgnoreCase)) : c.Advice == Zennerix.Core.Changes.MoveAdvice.Move)).ToList();
                            int oiTo = Array.IndexOf(args, "--to");
                            // Only the first character of the --to value is used, so "D:" gives
                            // 'D'. Without --to the destination is null.
                            char? dest = oiTo >= 0 && oiTo + 1 < args.Length && args[oiTo + 1].Length > 0 ? args[oiTo + 1][0] : null;
                            Console.WriteLine($"옮길 파일 {chosen.Count}개: " + string.Join(", ", chosen.Select(p => Path.GetFileName(p.File.Path))));
                            int done = await center.MoveAsync(chosen, dest, approve, CancellationToken.None);
                            return done > 0 || dryRun || chosen.Count == 0 ? 0 : 1;
                        }
                        case "load":
                        {
                            if ((hargs.ElementAtOrDefault(1) ?? "list") != "close") break;
                            string tok = hargs.ElementAtOrDefault(2) ?? "추천";
                            var pick = tok == "추천" ? null : tok.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                            // Tokens that are not numbers are passed on as program names; numbers
                            // are matched against the list numbers below.
                            var close = (await SettingCenter.LoadCandidatesAsync(CancellationToken.None,
                                pick?.Where(t => !int.TryParse(t, out _))))
                                .Where(c => c.Advice != Zennerix.Core.Changes.LoadAdvice.Keep &&
                                    (pick is not null ? pick.Any(t => (int.TryParse(t, out var n) && n == c.No) || string.Equals(t, c.Proc.Name, StringComparison.OrdinalIgnoreCase)) : c.Advice == Zennerix.Core.Changes.LoadAdvice.Close)).ToList();
                            Console.WriteLine($"닫기 요청할 프로그램 {close.Count}개: " + string.Join(", ", close.Select(p => p.Proc.Name)));
                            // When the user named programs and none can be closed, this prints a
                            // hint and gives exit 1 instead of silently succeeding, except in dry
                            // run.
                            if (pick is not null && close.Count == 0 && !dryRun)
                            { Console.WriteLine("고른 프로그램을 찾지 못했거나 닫지 않는 프로그램(잠금: Windows 구성요소·보안·창 없음)입니다. 'helper load list' 로 다시 확인하세요."); return 1; }
                            return (await center.LoadCloseAsync(close, approve, CancellationToken.None)) > 0 || dryRun || close.Count == 0 ? 0 : 1;
                        }
                        case "revert":
                        {
                            string tok2 = hargs.ElementAtOrDefault(1) ?? "all";
                            // With "all", the value is null and everything is reverted. Tokens
                            // that are not numbers become -1, which matches nothing.
                            var chosen = tok2 == "all" ? null : tok2.Split(',', StringSplitOptions.RemoveEmptyEntries)
                                .Select(x => int.TryParse(x.Trim(), out var z) ? z : -1).ToHashSet();
                            return (await center.RevertAsync(chosen, approve, CancellationToken.None)) > 0 || dryRun ? 0 : 1;
                        }
                    }
                    Console.WriteLine("사용법: helper [status] | helper power|uac|winre|av|sense|logging|lsa|admin --approve 이름 | helper asr [status] | helper asr apply <추천|audit|block> [번호,번호] --approve 이름 | helper cfa [status] | helper cfa <audit|on> --approve 이름 | helper move [list] | helper move <추천|번호|파일 이름> [--to D] --approve 이름 | helper browser [list] | helper browser clean <all|Chrome,Edge> --approve 이름 | helper restart <+분|HH:mm> --approve 이름 | helper load [list] | helper load close <추천|번호,번호|이름> --approve 이름 | helper revert <all|번호,번호> --approve 이름");
                    return 2;
                }

                case "health":
                {
                    // Days are clamped to 1..90, with 7 when missing or not a number.
                    var days = int.TryParse(args.Skip(1).FirstOrDefault(a => !a.StartsWith("--", StringComparison.Ordinal)), out var d) ? Math.Clamp(d, 1, 90) : 7;
                    DravoRia.Commands.HealthSummary(clock, days, Console.WriteLine);
                    return 0;
                }

                case "update":
                    return await new UpdateClient(paths, clock, dryRun, Console.WriteLine).RunAsync(args);

                case "learn":
                    DravoRia.Commands.Learn(paths, Console.WriteLine);
                    return 0;

                case "analyze":
                {
                    // Unlike the other day counts, this one is not clamped: any value outside
                    // 1..365, such as 500, falls back to 30.
                    var days = int.TryParse(args.Skip(1).FirstOrDefault(), out var d) && d > 0 && d <= 365 ? d : 30;
                    DravoRia.Commands.Analyze(paths, days, Console.WriteLine);
                    return 0;
                }

                case "remedy":
                    DravoRia.Commands.RemedyFinal(paths, Console.WriteLine);
                    return 0;

                case "ai":
                    return new AiCenter(paths, clock, dryRun, Console.WriteLine).Ai(args);

                case "security":
                    // No argument, a number or an option shows the event summary. Any other word
                    // is handed to the AI security subcommands.
                    if (args.Length <= 1 || int.TryParse(args[1], out _) || args[1].StartsWith("--", StringComparison.Ordinal))
                    {
                        // The window is clamped to 1..720 hours, with 24 by default.
                        var window = int.TryParse(args.Skip(1).FirstOrDefault(a => !a.StartsWith("--", StringComparison.Ordinal)), out var v) ? Math.Clamp(v, 1, 720) : 24;
                        Console.WriteLine($"보안 기록 요약 (최근 {window}시간, 읽기만)");
                        foreach (var l in Zennerix.Core.Security.SecurityRules.Summary(DravoRia.Platform.SecurityCollector.Collect(clock.Now.AddHours(-window), true))) Console.WriteLine(l);
                        Console.WriteLine("실시간 감시는 서비스가 5분마다 하며, 알림은 화면과 Logs\\monitor_alerts.csv 에 남습니다.");
                        return 0;
                    }
                    return await new AiCenter(paths, clock, dryRun, Console.WriteLine).SecurityAsync(args);

                case "inventory":
                    new AssetCenter(paths, clock, dryRun, Console.WriteLine).InventoryReport();
                    return 0;

                case "apps":
                {
                    var appsSub = args.Skip(1).Where(a => !a.StartsWith("--", StringComparison.Ordinal)).ToList();
                    var assets = new AssetCenter(paths, clock, dryRun, Console.WriteLine);
                    var (apps, note) = await assets.ListUpdatesAsync(cts.Token);
                    if (note is not null) Console.WriteLine(note);
                    // With no updatable apps this ends with 0, even for "apps update".
                    if (apps.Count == 0) return 0;
                    Console.WriteLine($"업데이트 가능한 앱 {apps.Count}개");
                    AssetCenter.PrintUpdates(apps, Console.WriteLine);
                    if (appsSub.FirstOrDefault()?.ToLowerInvariant() != "update")
                    {
                        Console.WriteLine("업데이트하려면: DravoRia apps update 1,3 (A = 모두). 먼저 --dry-run 으로 확인할 수 있습니다.");
                        return 0;
                    }
                    // Picks are 1-based numbers within the list just shown, so n - 1 indexes apps.
                    var picks = ApprovalParser.Parse(appsSub.Skip(1).FirstOrDefault(), apps.Count);
                    if (picks is null)
                    {
                        Console.WriteLine($"번호는 1부터 {apps.Count} 사이로 입력하세요 (예: apps update 1,3 / apps update A).");
                        return 2;
                    }
                    var chosen = picks.Select(n => apps[n - 1]).ToList();
                    if (dryRun) Console.WriteLine("※ 모의 실행: 실제로는 아무것도 바꾸지 않고 기록만 남깁니다.");
                    else if (!Confirm($"{chosen.Count}개 앱을 업데이트합니다. 해당 앱이 실행 중이면 닫힐 수 있습니다. 진행할까요?")) { Console.WriteLine("취소했습니다."); return 0; }
                    int ok = await assets.UpdateAsync(chosen, cts.Token);
                    Console.WriteLine($"결과: {ok}/{chosen.Count}개 성공. 변경 기록: {paths.ChangeLogFile}");
                    // A partial success gives exit code 6.
                    return ok == chosen.Count ? 0 : 6;
                }

                case "install":
                case "uninstall":
                {
                    // RC 시험본은 운영 설치·제거를 하지 않는다.
                    if (Installer.IsReleaseCandidate)
                    {
                        Console.WriteLine("RC 시험본: 운영 설치·제거 명령이 차단되었습니다.");
                        return 5;
                    }
                    // The data folders must exist before the change log is created on them.
                    paths.Ensure();
                    var executor = new Zennerix.Core.Safety.ChangeExecutor(new Zennerix.Core.Safety.CsvChangeLog(paths.ChangeLogFile, clock), dryRun, Console.WriteLine);
                    var installer = new Installer(executor, Console.WriteLine);

                    if (dryRun) Console.WriteLine("※ 모의 실행: 실제로는 아무것도 바꾸지 않고 기록만 남깁니다.");

                    if (mode == "install")
                    {
                        // 지금 폴더에 더 새 버전이 있으면 그것으로 설치를 넘긴다.
                        var newer = Installer.NewerInCurrentFolder();
                        if (newer is not null)
                        {
                            Console.WriteLine($"설치된 버전 {Installer.ThisVersion} 이(가) 실행됐지만, 지금 폴더에 새 버전 {Installer.VersionOf(newer)} 이(가) 있어 그것으로 설치합니다.");
                            if (dryRun)
                            {
                                Console.WriteLine($"※ 모의 실행: 실제로는 {newer} {string.Join(" ", args)} 를 실행합니다.");
                                return 0;
                            }
                            return await installer.HandOffAsync(newer, args, cts.Token);
                        }
                        // 설치 폴더 밖에서 실행했으면 설치된 버전과 이 파일의 버전을 알려 준다.
                        if (!Installer.RunningFromInstallDir())
                        {
                            var oldV = Installer.VersionOf(Installer.InstalledExe);
                            if (oldV is not null)
                                Console.WriteLine($"업데이트: 설치된 버전 {oldV} → 이 파일 {Installer.ThisVersion?.ToString() ?? "?"}");
                        }
                        // --service also registers the Windows service on top of the file copy and
                        // PATH entry.
                        bool ws = args.Contains("--service", StringComparer.OrdinalIgnoreCase);
                        bool ok = await installer.InstallAsync(ws, cts.Token);
                        Console.WriteLine();
                        if (!ok)
                        {
                            Console.WriteLine($"설치 중 일부가 실패했습니다. 변경 기록을 확인하세요: {paths.ChangeLogFile}");
                            return 4;
                        }

                        Console.WriteLine($"설치 완료: {Installer.InstallDir}");
                        // A newly added PATH entry does not reach this console, because its
                        // environment was read at start.
                        if (installer.PathAdded)
                        {
                            Console.WriteLine("※ 이 창에서는 아직 적용되지 않습니다. 이 창을 닫고 새 명령 프롬프트(관리자)를 여세요.");
                            Console.WriteLine("   그다음부터 어느 위치에서든 실행됩니다:  DravoRia diagnose");
                        }
                        else
                            Console.WriteLine("어느 위치에서든 실행됩니다:  DravoRia diagnose");
                        if (ws)
                            Console.WriteLine("서비스가 등록되었습니다. 주간 점검·실시간 모니터링·장애 감시를 하고, 켜 둔 경우에만 자동 백업·자동 복구(낮은 위험 4가지)·서버 전송을 합니다. 그 밖의 수정은 승인한 것만 실행합니다.");
                    }
                    else
                    {
                        bool ok = await installer.UninstallAsync(cts.Token);
                        Console.WriteLine(ok ? "제거 완료" : $"제거 중 일부가 실패했습니다. 변경 기록을 확인하세요: {paths.ChangeLogFile}");
                        // A failed uninstall returns 4, the same code as a failed install.
                        if (!ok) return 4;
                    }
                    return 0;
                }

                default:
                    Console.WriteLine("자세한 사용법: DravoRia help");
                    Console.WriteLine("사용법: DravoRia.exe [diagnose | plan | apply <A|1,3> | fix <이름> | monitor [test-alert [--service]] | report monthly [yyyy-MM] | backup setup|now|status|verify|restore|apps|drivers|key | enroll | remote | autofix | recovery | guide [list|이름] | incidents | free | health [일] | security [시간] | inventory | apps list|update | install [--service] | uninstall] [--dry-run]");
                    return 2;
            }
        }
        finally
        {
            // Every return inside the switch passes through here, so the token source is always
            // released.
            cts.Dispose();
        }
    }

    /// <summary>
    /// Returns false without asking when input is redirected, so every caller that relies on this
    /// treats unattended runs as "no". ConsoleKey.Y matches both y and Y; any other key means no.
    /// </summary>
    internal static bool Confirm(string question)
    {
        if (Console.IsInputRedirected) return false;
        Console.Write(question + " (Y = 예, 그 밖의 키 = 아니오): ");
        var key = Console.ReadKey();
        Console.WriteLine();
        return key.Key == ConsoleKey.Y;
    }

    /// <summary>선택 입력 — 입력이 리디렉션돼 있으면 null.</summary>
    internal static string? Prompt(string question)
    {
        // Returns null when input is redirected. ReadLine can also return null when input ends.
        if (Console.IsInputRedirected) return null;
        Console.Write(question);
        return Console.ReadLine();
    }

    internal static void PrintPlan(FixPlan plan)
        => DravoRia.Commands.PrintPlan(plan, Console.WriteLine);
}
