using System.Text;
using System.Text.Json;
using DravoRia.Platform;
using Zennerix.Core.Backup;
using Zennerix.Core.Help;
using Zennerix.Core.Incidents;
using Zennerix.Core.Knowledge;
using Zennerix.Core.Planning;
using Zennerix.Core.Readiness;
using Zennerix.Core.Remediation;
using Zennerix.Core.Remote;
using Zennerix.Core.Reporting;
using Zennerix.Core.Results;
using Zennerix.Core.Safety;

namespace DravoRia.Gui;

public sealed partial class MainForm : Form
{
    private async Task RefreshStatusAsync()
    {
        var data = await Task.Run(() =>
        {
            var d = new DashboardData();

            // 최근 점검
            try
            {
                var last = new HistoryStore(_paths.HistoryDir).LoadLatest();
                if (last is not null)
                {
                    d.Score = last.Score;
                    d.Grade = ResultSet.Grade(last.Score);
                    // Score bands: 80 and up is green, 60 to 79 is amber, below 60 is red. For
                    // example, 79 shows amber and 59 shows red.
                    d.ScoreTone = last.Score >= 80 ? "green" : last.Score >= 60 ? "amber" : "red";
                    d.ScanTime = "점검 " + last.Time;
                    d.Danger = last.Results.Count(r => r.Status == Status.Danger);
                    d.Warn = last.Results.Count(r => r.Status == Status.Warn);
                    // Only issue statuses are listed. They are ordered by their Status enum value,
                    // so severity order follows how that enum is declared.
                    foreach (var r in last.Results.Where(r => StatusText.IsIssue(r.Status)).OrderBy(r => r.Status))
                    {
                        // Only the first matching knowledge article is used. When one exists, its
                        // title replaces the result's own action text.
                        var kb = KnowledgeBase.ForCheck(r.Area, r.Item).FirstOrDefault();
                        d.Todo.Add((StatusText.Korean(r.Status), $"{r.Item} — {r.Value}",
                            kb is null ? (r.Action.Length > 0 ? r.Action : "") : $"조치: {kb.Title} (오류별 조치 안내)"));
                    }
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Only read and permission failures are caught here. Any other exception escapes
                // Task.Run and ends the refresh.
                d.ScanTime = "점검 기록을 읽지 못함";
            }

            // 무료판 기한 — 곧 끝나거나 지났으면 갱신 안내를 맨 위에
            if (!FreeLicense.ServerManaged(_paths))
            {
                var fs = FreeLicense.Status(_paths, _clock.Now);
                // The licence notice goes in at index 0 before the incident block runs. Incidents
                // are inserted at index 0 afterwards, so they end up above it.
                if (!fs.Active || fs.RenewSoon)
                    d.Todo.Insert(0, (fs.Active ? "주의" : "위험",
                        fs.Active ? $"무료판 기한 {fs.Until:yyyy-MM-dd} ({fs.DaysLeft}일 남음)"
                                  : $"무료판 기한 지남 ({fs.Until:yyyy-MM-dd}) — 수정·백업·자동 복구 잠김",
                        "무료판 갱신에서 보낼 내용을 확인하고 갱신"));
            }

            // 장애 관리 — 열린 사례 중 재발했거나 위험·긴급인 것 두 건을 맨 위에
            var open = IncidentRecorder.Read(_paths).Items
                .Where(i => i.IsOpen && (i.Recurrences > 0 || i.Severity is "위험" or "긴급"))
                .OrderByDescending(i => i.Recurrences).ThenByDescending(i => i.LastSeen).Take(2).ToList();
            // Walking backwards while inserting at index 0 keeps the sorted order. For open = [A,
            // B], B goes in first and then A, so the list reads A, B, licence notice, scan issues.
            for (var k = open.Count - 1; k >= 0; k--)
                d.Todo.Insert(0, (open[k].Recurrences > 0 ? "재발" : "위험",
                    $"{open[k].Title} — {open[k].Count}회{(open[k].Recurrences > 0 ? $", 재발 {open[k].Recurrences}회" : "")}",
                    "장애 관리에서 원인 분석·추천 수리 보기"));

            // 유지 관리 일정
            var plan = PlanStore.Load(_paths.PlanFile);
            // A missing plan file counts as zero items.
            d.PlanItems = plan?.Items.Count ?? 0;
            d.Today = TodayList(d.PlanItems);

            // 백업
            var bcfg = BackupConfig.Load(Path.Combine(_paths.BaseDir, "backup_config.json"));
            // A config with an empty DriveId is treated the same as having no config.
            if (bcfg is null || bcfg.DriveId.Length == 0)
            {
                d.BackupValue = "미등록";
                d.BackupSub = "백업·복구 > 백업 마법사에서 백업 드라이브 설정";
                d.BackupTone = "amber";
            }
            else
            {
                var st = BackupState.Load(Path.Combine(_paths.BaseDir, "backup_state.json"));
                var found = BackupDrives.Find(bcfg, _paths.SystemLetter);
                // Days are floored. A backup taken 36 hours ago shows "1일 전", and anything under
                // 24 hours shows "오늘".
                var days = st.LastFiles is { } at ? (int)Math.Floor((_clock.Now - at).TotalDays) : (int?)null;
                d.BackupValue = days is null ? "없음" : days == 0 ? "오늘" : $"{days}일 전";
                var verify = RestoreDrill.Last(Path.Combine(_paths.LogDir, "복원검증.json"));
                d.BackupSub = $"{(found is not null ? $"{found.Letter}: 연결됨" : bcfg.Folder.Length > 0 && Directory.Exists(bcfg.Folder) ? "폴더 연결됨" : "드라이브 연결 안 됨")} · 이미지 {Short(st.LastImage)} · 복원 검증 {(verify is not null ? $"{(verify.Passed ? "통과" : "실패")} {verify.TimeUtc.ToLocalTime():MM-dd}" : "안 함")}";
                // Amber when there is no file backup, the last one is more than 7 days old, or the
                // last restore check failed. Exactly 7 days is still green.
                d.BackupTone = (days is null || days > 7 || verify is { Passed: false }) ? "amber" : "green";
            }

            // 상시 감시 서비스
            try
            {
                // The constructor does not check that the service exists. Reading Status throws
                // InvalidOperationException for an unregistered service, which is caught below as
                // "not installed". Without the Windows service manager (Mono) Status throws
                // NotImplementedException, which counts the same.
                using var svc = new System.ServiceProcess.ServiceController("DravoRia");
                var running = svc.Status == System.ServiceProcess.ServiceControllerStatus.Running;
                d.ServiceValue = running ? "실행 중" : "멈춤";
                d.ServiceSub = running ? "점검·감시·자동 백업" : svc.Status.ToString();
                d.ServiceTone = running ? "green" : "red";
            }
            catch (Exception e) when (e is InvalidOperationException or NotImplementedException)
            {
                d.ServiceValue = "설치 안 됨";
                d.ServiceSub = "설치·업데이트로 등록";
                d.ServiceTone = "amber";
            }

            // 서버
            var state = RemoteState.Load(RemoteAgent.StateFile(_paths));
            // With no remote state file, the PC is shown as the standalone free edition.
            if (state is not null)
            {
                // Connected means a success within the last 20 minutes and no rejection. Rejection
                // takes priority: a rejected state stays red even right after a success. A success
                // 19 minutes ago is green; one 25 minutes ago is amber.
                var fine = state.LastSuccess is { } ok && (_clock.Now - ok).TotalMinutes < 20 && !state.Rejected;
                d.RemoteValue = state.Rejected ? "거부됨" : fine ? "연결됨" : "끊김";
                d.RemoteSub = state.Short(_clock.Now);
                d.RemoteTone = state.Rejected ? "red" : fine ? "green" : "amber";
            }
            else
            {
                d.RemoteValue = "무료판";
                d.RemoteSub = "서버 없이 이 PC 혼자 운용";
                d.RemoteTone = "gray";
            }

            return d;
        });
        // The background task fills a fresh object. Only this assignment publishes it, so the home
        // page never draws a half-filled dashboard.
        _data = data;

        // 홈 화면이 떠 있으면 실측값으로 다시 그림 (작업 중이 아닐 때만)
        if ((_current == Home || _current == SimpleHome) && _cts is null)
            ShowPage(_current);
    }

    /// <summary>
    /// Days are floored like the backup age, so 2.9 days shows "2일 전".
    /// </summary>
    private string Short(DateTime? t) => t is { } d ? $"{(int)Math.Floor((_clock.Now - d).TotalDays)}일 전" : "없음";

    /// <summary>
    /// 점검 → 조치 → (대상에 따라) 해결 방법대로 하기까지 한 흐름으로 이어 주는 분기점.
    /// "이어서 하기"가 아니라 "지금까지 한 일 + 남은 할 일 + 다음 선택"을 한 화면에서 고른다.
    /// 재부팅으로 넘어간 "재시작 예약"도 다시 시작한 뒤 여기에서 이어서 확인·마무리한다.
    /// </summary>
    private async Task FollowUpAsync(Ctx c)
    {
        // The remedy state is re-read every round. The 20-round cap bounds the loop even if the
        // user keeps choosing actions that lead back here.
        for (var round = 0; round < 20 && !c.Ct.IsCancellationRequested; round++)
        {
            var s = CurrentRemedy();
            if (s is null || s.Items.Count == 0)
            {
                c.Echo("점검에서 위험·주의 항목이 없어 이어서 할 일이 없습니다.");
                return;
            }
            // Advancing pending steps can rewrite the stored remedy, so it is reloaded before
            // drawing.
            if (AdvancePending(s, c.Echo))
                s = CurrentRemedy();

            // 직접 하기 항목의 [시작]은 도우미 창을 띄우는 조치로 대신 바꾼 상태로 그림
            foreach (var it in s!.Items.Where(i => i.Kind == RemedyKind.User))
                it.Helper = IsBootItem(it) || HelperKind(it) is not null;

            var outside = OutsideChangeAt();
            var choices = FollowUp.Choices(s, _clock.Now, BootTime(), outside);
            var pick = Choose("점검하고 고치기 — 결과와 남은 할 일\n\n" + FollowUp.Summary(s, _clock.Now, BootTime(), outside), choices);
            if (pick is null)
                return;
            var act = choices[pick.Value];

            // Actions are matched by the start of the wording from FollowUp.Choices. Rewording a
            // choice there without changing these prefixes sends it to the "later" branch, which
            // ends the flow.
            if (act.StartsWith("남은 할 일", StringComparison.Ordinal))
            {
                var finished = await DoTodoAsync(c, FollowUp.Todo(s));
                if (finished && c.Confirm("남은 할 일을 끝까지 봤습니다.\n지금 다시 점검해서 실제로 해결됐는지 확인할까요? (1~3분, 시스템은 바꾸지 않음)\n\n재부팅이 필요한 조치(UAC·재시작 예약·자격 증명 보호)는 다시 시작한 뒤 확인하세요."))
                    await VerifyRemedyAsync(c);
            }
            else if (act.StartsWith("다시 점검", StringComparison.Ordinal))
            {
                await VerifyRemedyAsync(c);
            }
            else if (act == "해결 방법대로 직접 했어요 → 다시 점검")
            {
                // The mark is saved before re-checking, so it is kept even if the check is
                // cancelled.
                s.UserFixedAt = _clock.Now;
                SaveRemedy(s);
                c.Echo("해결 방법대로 직접 했다고 표시했습니다 → 다시 점검합니다.");
                await VerifyRemedyAsync(c);
            }
            else if (act.StartsWith("결과 보고서", StringComparison.Ordinal))
            {
                OpenRemedyReport(c, s);
            }
            else // 나중에
            {
                c.Echo("나중에 홈의 [남은 할 일 이어서 하기]로 이어서 할 수 있습니다.");
                return; // 진행 정보는 파일에 남아 언제든 이어서 할 수 있음
            }
        }
    }

    /// <summary>OS가 켜진 추정 시각 (지금 시각에서 부팅 뒤 흐른 시간을 뺌)</summary>
    private DateTime BootTime() => _clock.Now - TimeSpan.FromMilliseconds(Environment.TickCount64);

    /// <summary>점검 후 다른 곳(백업·감시 서비스)이 건드린 흔적의 가장 늦은 시각</summary>
    private DateTime? OutsideChangeAt()
    {
        DateTime? latest = null;
        var files = new[] { "backup_config.json", "backup_state.json" };
        foreach (var f in files)
        {
            var p = Path.Combine(_paths.BaseDir, f);
            if (!File.Exists(p))
                continue;
            var t = File.GetLastWriteTime(p); // _clock.Now와 같은 로컬 시각
            // The newest write time of the two files is returned. If neither file exists, the
            // result is null.
            if (latest is null || t > latest)
                latest = t;
        }
        return latest;
    }

    /// <summary>
    /// The result can be one character longer than n because of the ellipsis. For example,
    /// Clip("abcdef", 3) returns "abc…".
    /// </summary>
    private static string Clip(string s, int n) => s.Length <= n ? s : s[..n] + "…";

    /// <summary>화면(page) 이름 → 설명서에서 보여 줄 주제 ID. 해당 화면이 속한 상위 주제(예: 보안 점수는 보안)로 묶는다. 모르면 null(전체).</summary>
    private static string? HelpTopicFor(string page) => Manual.PcTopicFor(page);

    /// <summary>[화면 사용 설명서] 화면의 버튼들과 각 화면의 뜻풀이 등록. 설명서 주제를 합쳐 "도움말" 화면을 채운다.</summary>
    private (string Label, Func<Ctx, Task> Act)[] HelpTiles()
    {
        var list = new List<(string, Func<Ctx, Task>)>
        {
            // 그림이 든 설명서 — 인터넷 없이 저장된 묶음을 펼쳐 연다.
            ("PC 프로그램 사용 설명서 (그림)", (c) => { c.Echo("PC 프로그램 사용 설명서를 엽니다: " + OpenManual("pc")); return Task.CompletedTask; }),
            ("기능 설명 (그림)", (c) => { c.Echo("기능 설명을 엽니다: " + OpenManual("features")); return Task.CompletedTask; }),
            ("클라우드형 관리자 설명서", (c) => { c.Echo("클라우드형 관리자 설명서를 엽니다: " + OpenManual("cloud")); return Task.CompletedTask; }),
            ("사내 서버형 관리자 설명서", (c) => { c.Echo("사내 서버형 관리자 설명서를 엽니다: " + OpenManual("onprem")); return Task.CompletedTask; }),
            // 최신판이 필요할 때만 — 일상 문서는 인터넷 없이 위 묶음을 쓴다.
            ("웹에서 보기 (welritix.example/manual)", (c) => { OpenPath("https://welritix.example/manual"); c.Echo("웹 설명서를 엽니다: https://welritix.example/manual"); return Task.CompletedTask; })
        };
        // TryAdd keeps any description already registered under the same label.
        Help.TryAdd("PC 프로그램 사용 설명서 (그림)", "점검·조치·백업·보안·연결을 실제 화면 그림과 함께 순서대로 (인터넷 필요 없음)");
        Help.TryAdd("기능 설명 (그림)", "PC 프로그램·웹 콘솔·휴대폰 앱이 무엇을 하는지 화면 그림으로 한눈에");
        Help.TryAdd("클라우드형 관리자 설명서", "https://회사주소.welritix.example 를 쓰는 관리자: 신청·휴대폰 서명·PC 연결·매일 보기");
        Help.TryAdd("사내 서버형 관리자 설명서", "회사 안 서버 PC(https://서버IP:8444)를 쓰는 관리자: 설치·PC 등록·백업·이전");
        Help.TryAdd("웹에서 보기 (welritix.example/manual)", "같은 설명서를 인터넷 브라우저로 (다른 PC·휴대폰에서도)");
        // 이 PC의 설명서 주제 — 요약을 뜻풀이로, 버튼을 누르면 본문을 연다
        var book = Manual.Book("pc");
        // Topic IDs that Manual.Get cannot resolve are skipped without a button. The foreach
        // variable is fresh on each pass, so every button opens its own topic.
        foreach (var id in book.TopicIds)
        {
            var topic = Manual.Get(id);
            if (topic is null)
                continue;
            Help.TryAdd(topic.Title, topic.Summary);
            list.Add((topic.Title, (c) => { c.Echo("도움말: " + topic.Title + " — " + OpenManual("pc", topic.Id)); return Task.CompletedTask; }));
        }
        return list.ToArray();
    }

    /// <summary>그림이 든 설명서를 연다 — 실행 파일 안 묶음을 펼쳐서, 묶음이 없으면 텍스트 설명서로.</summary>
    private static string OpenManual(string book, string? topicId = null)
    {
        var dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zennerix", "Help");
        // A build without the embedded archive falls back to the generated text manual. The stream
        // is disposed once unpacking finishes.
        using var inside = typeof(MainForm).Assembly.GetManifestResourceStream("DravoRia.manual.zip");
        if (inside is null)
            return OpenHelp(topicId); // 설명서 없는 빌드 — 텍스트 안내로 대신
        var folder = Zennerix.Core.Help.ManualPack.Unpack(inside, dir, AgentPaths.AppVersion);
        var start = Zennerix.Core.Help.ManualPack.Jump(folder, book, topicId);
        OpenPath(start);
        // The returned path is only for the echo line. The topic is appended as a fragment, so
        // book "pc" with topic "x" gives "…\pc.html#x".
        return Path.Combine(folder, book + ".html") + (topicId is null ? "" : "#" + topicId);
    }

    /// <summary>설명서 주제를 HTML 한 장으로 만들어 연다. id가 있으면 그 주제를 펼친 도움말 파일을 따로 만든다.</summary>
    private static string OpenHelp(string? id)
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zennerix", "Help");
        Directory.CreateDirectory(dir);
        var topics = Manual.For(HelpAudience).ToList();
        var all = Path.Combine(dir, "Zennerix_사용설명서.html");
        // UTF8Encoding(true) writes a byte order mark so browsers read the Korean text as UTF-8.
        File.WriteAllText(all, ManualRender.Html(topics, "Zennerix 사용 설명서", AgentPaths.AppVersion, null), new UTF8Encoding(true));
        var target = all;
        if (id is not null)
        {
            var topic = Manual.Get(id);
            if (topic is not null)
            {
                target = Path.Combine(dir, "도움말_" + topic.Id + ".html");
                // The link to the full manual is added only if the rendered page contains exactly
                // "</div></body>". Otherwise the page is written without it.
                var html = ManualRender.Html(topics, "Zennerix 도움말 — " + topic.Title, AgentPaths.AppVersion, topic.Id)
                    .Replace("</div></body>", "<p class=sub>다른 주제는 <a href=\"Zennerix_사용설명서.html\">사용 설명서 (전체)</a>에서 볼 수 있습니다.</p></div></body>");
                File.WriteAllText(target, html, new UTF8Encoding(true));
            }
        }
        OpenPath(target);
        return target;
    }

    /// <summary>이 항목에 쓸 도우미 종류. 도우미가 없거나 이미 써 본 항목이면 null.</summary>
    private static string? HelperKind(RemedyItem i)
    {
        if (i.NoHelper || i.NoFix)
            return null;
        var kind = AutoCoverage.HelperFor(i.Key);
        // Attempts are recorded as "helper:" plus the kind, so a helper that has been tried once
        // is never offered for that item again.
        if (kind is null || i.Attempts.Any(a => a.Method == "helper:" + kind))
            return null;
        return kind;
    }

    /// <summary>도우미 종류별 [시작] 버튼 문구</summary>
    private static string HelperButton(string kind) => kind switch
    {
        "load" => "많이 쓰는 프로그램 닫기 (승인)",
        "move" => "큰 파일 다른 드라이브로 (승인)",
        "browser" => "브라우저 캐시 비우기 (승인)",
        "restart" => "재시작 예약 (승인)",
        "backup" => "백업 도우미 (승인)",
        "asr" => "공격 차단 규칙 (승인)",
        "logging" => "탐지 기록 켜기 (승인)",
        "lsa" => "자격 증명 보호 (승인)",
        "changes" => "변경 되돌리기 도우미",
        "admin" => "기본 관리자 계정 끄기 (승인)",
        _ => "추천대로 자동 조치 (승인)"
    };

    /// <summary>도우미 조치를 실행할 설정 센터 (미리 보기 여부와 기록 출력은 작업을 따름)</summary>
    private SettingCenter Helper(Ctx c) => new(_paths, _clock, c.DryRun, c.Echo);

    /// <summary>도우미 실행 전 승인 질문 문구</summary>
    private static string HelperQuestion(string kind) => kind switch
    {
        "power" => "전원 구성을 '절전' → '균형 조정'으로 바꿉니다 (바로 적용).\n"
            + "절전 구성은 CPU 속도를 낮춰 PC 가 느려집니다. 노트북을 배터리로 쓸 때는 사용 시간이 조금 줄 수 있습니다.\n\n"
            + "되돌리기: [되돌리기] 버튼 → 이전 구성으로.\n\n바꿀까요?",
        "uac" => "사용자 계정 컨트롤(UAC)을 Windows 기본값(앱이 바꾸려 할 때 알림)으로 올립니다. "
            + "PC 를 다시 시작해야 적용됩니다.\n"
            + "꺼져 있으면 악성 프로그램이 몰래 관리자 권한을 얻을 수 있습니다.\n"
            + "회사 정책으로 꺼 둔 PC 라면 IT 담당자에게 먼저 확인하세요.\n\n"
            + "되돌리기: [되돌리기] 버튼 → 바꾸기 전 값으로 (재부팅 뒤 적용).\n\n바꿀까요?",
        "qmr" => "빠른 컴퓨터 복구를 켭니다 (Windows 11 24H2 이상).\n"
            + "Windows 가 반복해서 켜지지 않을 때 복구 환경에서 인터넷으로 Microsoft 해결책을 찾아 자동으로 적용합니다.\n\n"
            + "되돌리기: [되돌리기]로 원래대로 끕니다.\n\n켤까요?",
        "winre" => "Windows 복구 환경(WinRE)을 켭니다.\n"
            + "꺼져 있으면 Windows 가 켜지지 않을 때 자동 복구·초기화를 쓸 수 없습니다.\n\n"
            + "되돌리기: 원래 꺼져 있었으면 [되돌리기]로 다시 끕니다.\n\n켤까요?",
        "logging" => "탐지 기록을 켭니다: 실행된 프로그램·명령줄(보안 로그 4688)과 PowerShell 스크립트(4104)를 남깁니다.\n"
            + "이제 '의심 PowerShell'·'Windows 내장 도구로 내려받기' 같은 보안 규칙이 판정할 수 있습니다.\n"
            + "주의: 명령에 직접 적은 암호 같은 값도 보안 로그에 남을 수 있습니다 (관리자만 읽음).\n\n"
            + "되돌리기: [장애조치 설정 도우미 되돌리기] → 원래 꺼져 있던 것만 다시 끔.\n\n켤까요?",
        "lsa" => "자격 증명 보호를 켭니다: LSA 보호(암호를 훔치는 도구가 로그인 정보를 읽지 못하게) · WDigest 평문 암호 끄기.\n"
            + "PC 를 다시 시작해야 적용됩니다.\n"
            + "주의: 아주 오래된 보안 프로그램·스마트카드·지문 로그인 프로그램이 안 될 수 있습니다. "
            + "그러면 [장애조치 설정 도우미 되돌리기] 후 다시 시작하세요.\n\n켤까요?",
        "sense" => "저장소 센스를 켭니다.\n"
            + "디스크 공간이 부족해지면 Windows 가 임시 파일·휴지통의 오래된 파일을 스스로 정리합니다 (개인 파일은 지우지 않음).\n\n"
            + "되돌리기: [장애조치 설정 도우미 되돌리기] → 이전 값으로.\n\n켤까요?",
        "admin" => "기본 Administrator 계정을 끕니다 (net user … /active:no).\n"
            + "누구나 아는 이름이라 암호 추측 공격의 첫 표적입니다. "
            + "지금 로그인한 계정은 그대로 둡니다 (그 계정이 Administrator 이면 끄지 않음).\n\n"
            + "되돌리기: [되돌리기] 버튼 → 다시 켬.\n\n끌까요?",
        "exclusions" => "백신 검사 제외 중 위험한 것만 뺍니다: 드라이브 전체 · 누구나 파일을 넣는 폴더"
            + "(Temp·Downloads·Public) · 실행 파일 확장자 · 공격에 자주 쓰이는 Windows 도구.\n"
            + "이런 제외가 있으면 그 자리에 둔 악성 파일을 백신이 검사하지 않습니다. "
            + "회사 프로그램이 넣은 것이면 IT 담당자에게 확인하세요.\n\n"
            + "되돌리기: [되돌리기] 버튼 → 다시 넣음.\n\n뺄까요?",
        "av" => "백신 실시간 보호를 켭니다 (예방 강화 '백신 실시간 보호 켜기'와 같음, 이전 정책 값 저장).\n"
            + "다른 백신이 실시간 보호 중이면 바꾸지 않습니다.\n\n"
            + "되돌리기: [되돌리기] 버튼 → 이전 정책 값으로.\n\n켤까요?",
        _ => ""
    };
}
