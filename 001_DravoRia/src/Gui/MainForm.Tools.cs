using Zennerix.Core.Help;
using Zennerix.Core.Symptoms;

namespace DravoRia.Gui;

public sealed partial class MainForm : Form
{
    private static readonly HelpFor HelpAudience = HelpFor.Operator;

    internal static readonly Color Navy = Color.FromArgb(15, 47, 74);
    internal static readonly Color Navy2 = Color.FromArgb(20, 69, 108);
    internal static readonly Color Accent = Color.FromArgb(31, 179, 155);
    internal static readonly Color Bg = Color.FromArgb(243, 245, 248);
    internal static readonly Color Line = Color.FromArgb(227, 232, 238);
    internal static readonly Color Ink = Color.FromArgb(22, 33, 44);
    internal static readonly Color Ink2 = Color.FromArgb(74, 88, 104);
    internal static readonly Color Mute = Color.FromArgb(122, 135, 150);
    internal static readonly Color Green = Color.FromArgb(22, 147, 90);
    internal static readonly Color Amber = Color.FromArgb(184, 110, 0);
    internal static readonly Color Red = Color.FromArgb(198, 47, 38);
    internal static readonly Color Blue = Color.FromArgb(36, 99, 199);
    internal static readonly Color SideText = Color.FromArgb(201, 214, 227);

    /// <summary>
    /// Keys must match action titles exactly. A lookup for any other text finds nothing.
    /// </summary>
    private static readonly Dictionary<string, string> Help = new Dictionary<string,string>{
        ["새 학습팩 확인 (배포 서버)"] = "배포 서버의 서명된 학습팩과 배포 비율을 확인하고, 이 PC 가 단계 배포 대상이면 설치합니다 (PC 를 구별하는 값은 보내지 않음)",
        ["학습 요약 미리보기"] = "보낼 숫자 요약(규칙별 울린 횟수·판정 수 등)을 그대로 보여 줍니다. 명령줄·경로·이름은 들어가지 않음",
        ["학습 요약 동의·철회"] = "익명 학습 요약을 보낼지 정합니다 (선택). 언제든 철회 가능",
        ["학습 요약 보내기"] = "동의한 경우에만 요약을 보냅니다: 관리형은 회사 서버, 무료판은 LORMEVAN 수집 서버",
        ["학습팩 상태"] = "설치된 학습팩(규칙 신뢰도·새 탐지 규칙·상담 낱말)과 서명·유효기간을 봅니다",
        ["학습팩 설치"] = "LORMEVAN 가 서명한 학습팩을 설치합니다. 실행 파일은 바꾸지 않고, 서명·순번·내용 한도를 확인한 뒤에만 설치",
        ["학습팩 되돌리기"] = "이전 학습팩으로 돌아갑니다 (옛 팩을 새로 설치하는 길은 계속 막힘)",
        ["AI 상담 (증상을 말로 설명)"] = "평소 말로 적은 증상을 100가지 증상 중 후보로 좁히고, 확정하면 빠른 점검으로 이어집니다 (무료판 월 3회)",
        ["고장 예측 (배터리·디스크)"] = "하루 기록의 직선 추세로 배터리 60%·디스크 수명 90%까지 남은 날 수를 계산합니다 (기록 14일 이상)",
        ["학습 사전·새 증상 후보"] = "모인 상담 문장(개인정보 제거)으로 낱말을 학습하고, 맞는 증상이 없던 문장을 새 증상 후보로 묶습니다",
        ["AI 월간 보고서"] = "이번 달 장애·예측·보안 사건·상담 건수를 한 장으로 정리합니다",
        ["보안 점수"] = "Defender·방화벽·SMB1·RDP·탐지 기록 준비 등 11개 항목을 가중치로 점수화하고, 기록이 없어 판정할 수 없는 규칙도 알려 줍니다 (읽기만)",
        ["AI 보안 점검 (24시간)"] = "보안 기록을 규칙 10개로 판정해 사건과 위험 점수 R = 1 − Π(1 − c)를 만듭니다 (읽기만)",
        ["사건 목록"] = "최근 사건 30개의 등급·상태·위험 점수",
        ["제안 조치 승인·실행"] = "사건에 제안된 방어 조치(격리·IP 차단·계정 잠금 등)를 승인자 이름과 함께 실행합니다",
        ["방어 조치 되돌리기"] = "실행한 방어 조치를 저장해 둔 이전 상태로 되돌립니다",
        ["사건 판정 (실제·오탐)"] = "사건이 실제 위협이었는지 판정하면 규칙 신뢰도가 학습됩니다",
        ["긴급 자동 차단 설정"] = "기본 꺼짐. 켜면 '위험' 등급 사건에서 격리·IP 차단·프로세스 종료를 승인 없이 바로 실행 (기록·되돌리기 가능)",
        ["예방 강화 적용"] = "보안 점수의 ✘ 항목을 고칩니다 (10종, 모두 되돌리기 가능)",
        ["예방 강화 되돌리기"] = "적용 전 값으로 복원합니다",
        ["미끼 파일 만들기"] = "문서 폴더에 랜섬웨어 감지용 미끼 파일 3개를 둡니다",
        ["미끼 파일 확인"] = "미끼 파일이 바뀌거나 지워졌는지 확인합니다",
        ["사건 보고서"] = "사건 하나의 신호·근거·조치·판정 기록",
        ["사고 대응 도우미 (타임라인·신고 초안)"] = "사건 앞뒤 기록으로 들어온 길 후보·시간표를 만들고, 첫 24시간 체크리스트·KISA 신고서·통지문 초안을 증거 묶음(SHA-256)으로 저장 (초안·참고용)",
        ["주간 보안 보고서"] = "최근 7일 사건·조치·오탐 요약",
        ["공격 재현 시험 (25종 + 정상 7종)"] = "알려진 공격 흔적 25종이 탐지되는지, 정상 사용 7종이 오탐되지 않는지 시험합니다 (실제 공격 동작 없음)",
        ["사용 설명서 (전체)"] = "설치·사용·장애 조치·업데이트를 처음부터 끝까지 따라 하는 설명서 (인쇄 가능)",
        ["증상 입력해서 원인 찾기"] = "'컴퓨터가 느려요'처럼 적으면 빠른 점검으로 원인·근거·해결책을 찾고, 고른 조치만 실행합니다",
        ["증상 목록에서 고르기 (100가지)"] = "12가지 분류, 100가지 흔한 증상 중에서 골라 원인을 찾습니다",
        ["조치 결과 확인 (다시 점검)"] = "조치한 뒤 다시 점검해 원인이 없어졌는지 확인하고 결과를 기록합니다 (다음 판정에 반영)",
        ["최근 증상 기록"] = "접수한 증상·1순위 원인·결과 목록과 증상 진단 보고서",
        ["변경 확인 (기준점과 비교)"] = "프로그램·업데이트·드라이버·서비스·시작 항목·설정이 기준점 이후 어떻게 바뀌었는지와 원인 의심",
        ["변경 되돌리기"] = "고른 변경만 되돌림 (시작 항목·예약 작업·서비스·설정은 자동, 드라이버·프로그램·업데이트는 조건부)",
        ["의도한 변경으로 승인"] = "일부러 한 변경을 열린 목록에서 뺍니다",
        ["지금 상태를 새 기준점으로"] = "PC가 정상일 때 지금 구성을 새 기준점으로 저장합니다",
        ["변경 추적 보고서"] = "변경·원인 의심·되돌리기 방법을 브라우저 보고서로 엽니다",
        ["기준점 시각으로 되돌리기 (복원 지점)"] = "원인을 좁히기 어려울 때 Windows 시스템 복원 창을 엽니다",
        ["교체 요청 만들기"] = "하드웨어 위험·주의 항목으로 근거를 붙인 교체 요청서를 만듭니다",
        ["교체 요청 목록"] = "요청 → 승인 → 발주 → 교체 완료 → 재점검 확인 진행 상황",
        ["요청 상태 바꾸기"] = "요청의 진행 상태를 바꿉니다 (재점검 확인은 자동)",
        ["요청서 열기"] = "서비스센터·구매 담당에게 줄 요청서를 엽니다 (인쇄 가능)",
        ["앱 설치 (허용 목록)"] = "허용 목록의 앱을 winget으로 모든 사용자용으로 설치합니다",
        ["설치 허용 목록에 앱 추가"] = "winget ID로 설치 허용 목록에 앱을 더합니다",
        ["부팅 빠르게 하기 (시작 프로그램 정리)"] = "부팅을 늦춘 시작 프로그램을 추천해 주고, 고른 것만 승인 한 번으로 끕니다 (백신·Windows·장치 도구는 끄지 않음, 언제든 되돌리기)",
        ["부팅 도우미 되돌리기"] = "부팅 도우미로 끈 시작 프로그램을 끄기 전 상태로 되돌립니다",
        ["부팅 도우미 효과 보기"] = "조치 전·후 부팅 시간(Windows 기록)을 비교합니다: (전 − 후) ÷ 전",
        ["느려짐 해결 (과부하 프로그램 닫기)"] = "CPU·메모리를 많이 쓰는 프로그램을 보여 주고, 고른 것에만 창 닫기를 요청합니다 (강제 종료 없음, Windows·백신 제외, 다시 열기 가능)",
        ["큰 파일 옮기기 (다른 드라이브로)"] = "다운로드·바탕 화면·동영상의 큰 파일을 D: 같은 다른 내장 드라이브로 옮깁니다 (지우지 않음, 되돌리기 가능)",
        ["브라우저 캐시 비우기"] = "Chrome·Edge·Whale 의 캐시만 비웁니다 (방문 기록·로그인·암호·즐겨찾기 그대로, 브라우저를 닫고 실행)",
        ["저장소 센스 켜기"] = "공간이 부족할 때 Windows 가 임시 파일·휴지통의 오래된 파일을 스스로 정리하게 합니다 (되돌리기 가능)",
        ["재시작 예약 (업데이트 적용)"] = "업데이트 적용용 재시작을 고른 시각(5분~24시간 안)에 예약합니다. 되돌리기 = 예약 취소",
        ["백업 도우미 (등록 → 백업 → 복원 검증)"] = "처음이면 백업 드라이브 등록부터, 지금 백업, 표본 복원 검증까지 순서대로 한 번에 합니다 (원본은 바꾸지 않음)",
        ["복원 도우미 (무엇을 되살릴지 고르기)"] = "파일 꺼내기·앱 다시 설치·드라이버 다시 설치·BitLocker 복구 키 중 필요한 것을 골라 안내합니다",
        ["공격 차단 규칙 (ASR: 기록만 → 차단)"] = "Defender 의 공격 표면 축소 규칙을 추천대로: 표준 3개는 차단, 나머지는 기록만으로 지켜본 뒤 차단 (되돌리기 가능)",
        ["탐지 기록 켜기 (명령줄·PowerShell)"] = "실행된 프로그램·명령줄과 PowerShell 스크립트를 보안 로그에 남겨 보안 규칙이 판정할 수 있게 합니다 (되돌리기 가능)",
        ["랜섬웨어 방지 (제어된 폴더 액세스: 기록만 → 켜기)"] = "보호 폴더(문서·사진·바탕 화면)를 믿을 수 있는 앱만 바꾸게 합니다. 기록만으로 지켜본 뒤 켜기 (되돌리기 가능)",
        ["미끼 파일 넓게 두기 (랜섬웨어 조기 경보)"] = "문서·바탕 화면·사진·다운로드·동영상에 작은 미끼 파일을 둬서 암호화가 시작되면 바로 알립니다",
        ["자격 증명 보호 (LSA·WDigest)"] = "LSA 보호를 켜고 WDigest 평문 암호를 꺼서 암호 훔치기를 막습니다 (다시 시작 필요, 되돌리기 가능)",
        ["장애조치 설정 도우미 되돌리기"] = "설정 도우미로 바꾼 전원 구성·UAC·복구 환경·실시간 보호·닫은 프로그램·저장소 센스·옮긴 파일·재시작 예약을 바꾸기 전으로 되돌립니다",
        ["장애조치 설정 도우미 기록 보기"] = "설정 도우미로 바꾼 것과 되돌린 것을 승인자·시각과 함께 보여 줍니다",
        ["지금 점검"] = "50여 가지 항목을 읽기만 해서 확인하고 문제를 자동 조치·사용자 조치로 나눠 보고합니다",
        ["남은 할 일 이어서 하기"] = "점검 결과(조치 완료·미조치)를 보여 주고, 남은 할 일을 하나씩 안내합니다 (도우미·따라하기 → 다시 점검)",
        ["수정 계획 보기·승인"] = "점검에서 나온 수정 제안 중 고른 것만 실행합니다",
        ["최근 점검 보고서 열기"] = "마지막 점검 결과를 브라우저 보고서로 엽니다",
        ["이번 달 월간 보고서"] = "한 달 동안의 점수·알림·변경 기록을 정리합니다",
        ["백업 드라이브 등록"] = "외장 드라이브를 백업용으로 등록합니다 (암호화 확인)",
        ["지금 백업 (설정·파일)"] = "설정·앱 목록과 개인 파일을 외장 드라이브에 더합니다",
        ["지금 백업 + 시스템 이미지"] = "위 백업 + Windows 전체 이미지 (30분~수 시간)",
        ["백업 상태"] = "마지막 백업 날짜와 이미지 상태를 확인합니다",
        ["복원 검증 (표본 복원 시험)"] = "백업에서 표본 20개를 끝까지 읽어 원본과 SHA-256 으로 비교합니다 (읽기만). 서비스가 매달 자동으로 하고 실패하면 알립니다",
        ["파일 꺼내기 (복원)"] = "백업한 개인 파일을 바탕화면 새 폴더로 꺼냅니다",
        ["앱 다시 설치"] = "백업한 앱 목록으로 없는 앱만 다시 설치합니다",
        ["드라이버 다시 설치"] = "새 PC·재설치 후 백업한 드라이버를 다시 넣습니다",
        ["BitLocker 복구 키 보기"] = "BitLocker 복구 키를 확인합니다 (읽기만)",
        ["갱신 상태"] = "무료판 사용 기한과 남은 날을 봅니다",
        ["온라인 갱신"] = "보낼 항목을 확인·동의하면 공급자 서버로 보내고 8개월 연장",
        ["갱신 요청 파일 만들기"] = "보낼 항목을 확인·동의하면 파일로 저장 (이메일로 보냄)",
        ["갱신 코드 넣기"] = "공급자에게 받은 갱신 코드(MTRN1.)를 넣어 8개월 연장",
        ["재발 예방 제안"] = "90일 안에 반복된 장애와 다음 예상일, 미리 할 수리",
        ["조치 효과 학습 결과"] = "장애 유형별로 어떤 수리가 효과 있었는지 (7일 관찰)",
        ["전체 장애 기록"] = "지난 장애까지 모두 (최대 1년)",
        ["오류별 조치 안내"] = "최근 점검·알림에 맞는 원인과 조치 순서를 보여 줍니다",
        ["조치 지식 찾기"] = "낱말·이벤트 ID로 Windows 오류 조치 지식을 찾습니다",
        ["증상별 복구 안내"] = "증상별로 가벼운 것부터 복구 순서를 안내합니다",
        ["복원 지점으로 되돌리기"] = "Windows 시스템 복원 창을 엽니다 (날짜는 직접 선택)",
        ["Windows 복구 설정 열기"] = "업데이트로 문제 해결·빠른 복구·고급 시작",
        ["메모리 진단 (재부팅)"] = "Windows 메모리 진단을 엽니다 (재부팅 후 검사)",
        ["자산 목록 보고서"] = "하드웨어·설치 프로그램 목록을 보고서로 만듭니다",
        ["앱 업데이트 확인·설치"] = "winget으로 업데이트 가능한 앱을 골라 설치합니다",
        ["Windows 업데이트 확인·설치"] = "설치 안 된 Windows 업데이트를 찾아(읽기만) 보안 업데이트를 승인 후 설치. 재시작은 직접",
        ["월간 보안 점검 증적 (협력사 확인서)"] = "개인정보 안전성 확보조치 기준 중 PC 항목(잠금·암호화·백신·업데이트·USB·백업)과 이번 달 기록을 정리한 참고 문서. 법률 검토 필요 (읽기만)",
        ["사이버보험 준비도 보고서"] = "보험사가 흔히 보는 항목(백신·패치·지원 종료 OS·원격 데스크톱·검증된 백업 등)을 이 PC 에서 점검한 참고 보고서 (읽기만)",
        ["최근 24시간 요약"] = "CPU·메모리·디스크 추이와 최근 알림",
        ["기능설정 (한 화면)"] = "정기 점검·자동 복구·유지보수 시간대·긴급 자동 차단·자동 백업을 한 화면에서 바꾸고 한 번 승인 (묶음: 권장·조심·수동만, 회사 콘솔 제안 승인·거절, 직전 설정으로 되돌리기)",
        ["신뢰 자동 초기화"] = "승인 창 없이 하던 조치(신뢰 자동)를 모두 지우고 다시 승인받게 함 (기능설정과 따로)",
        ["자동 복구 설정"] = "미리 승인한 낮은 위험 동작만 자동으로 (기본 꺼짐) · 여러 설정을 한 번에 바꾸려면 [도구] 맨 앞 기능설정 (한 화면)",
        ["장애 기록 (7일)"] = "충돌·하드웨어 오류·서비스 멈춤·디스크·연결 기록",
        ["보안 기록 (24시간)"] = "백신 탐지·로그온 실패·새 서비스·관리자 추가",
        ["알림 시험 (서비스)"] = "서비스가 화면 알림을 띄우는지 시험합니다",
        ["새 원격 서명자 믿기"] = "콘솔에 새로 등록된 서명자(관리자 휴대폰 등)를 지문 확인 뒤 이 PC 가 믿게 함 — 다시 연결하지 않아도 됨",
        ["서버 연결 (원격)"] = "회사 Zennerix 서버에 등록하거나 지금 상태를 보냅니다",
        ["원격 조치 서명 (관리자)"] = "관리자 PC: 서명 키 만들기 / 복사·붙여 넣기 서명",
    };

    /// <summary>
    /// These titles have their own navigation pages, so they are left out of the tools page cards.
    /// </summary>
    private static readonly HashSet<string> MainPages = new() { RemedyPage, SymptomPage, HelpPage, SafetyPage };

    // 0 = 해결됨, 1 = 그대로(서버 관리자 문의), 2 = 나중에 확인
    private Task AskUserResultAsync(Ctx c, SymptomSession s)
    {
        // Choose returns the index of the picked answer, so the order of these three labels must
        // match the 0/1/2 meaning noted above the method.
        var ans = Choose(s.SymptomTitle + " — 안내대로 해 본 뒤 증상이 어떤가요?",
            ["해결됐어요", "그대로예요", "나중에 확인할게요"]);
        // Only answers 0 and 1 record a result. Answer 2, or any other value, records nothing and
        // points the user to the later check.
        if (ans is 0 or 1)
        {
            // The result is tied to the last cause the user tried, or else the cause of the first
            // finding. If neither exists, the cause id passed is null. The second argument is true
            // only for "해결됐어요".
            Symptoms(c).UserResult(s.Id, ans == 0,
                s.TriedCauses.LastOrDefault() ?? s.Findings.FirstOrDefault()?.CauseId);
            c.Echo(ans == 0
                ? "\'사용자 확인: 해결\'로 기록했습니다. 다음에 같은 증상이면 이 원인을 더 먼저 보여 줍니다."
                : "\'사용자 확인: 그대로\'로 기록했습니다. 다른 원인을 확인하거나 서버 관리자에게 문의하세요.");
        }
        else c.Echo("나중에 \'조치 결과 확인\'에서 결과를 남길 수 있습니다.");
        // Nothing here awaits, so a completed task is returned to fit the async signature.
        return Task.CompletedTask;
    }

    /// <summary>
    /// A title counts as a tool section only if a section with that title exists and it is not one
    /// of the main pages.
    /// </summary>
    private bool IsToolSection(string title)
        => !MainPages.Contains(title) && _sections.Any(s => s.Section == title);

    /// <summary>
    /// Simple mode replaces "홈" with SimpleHome and drops the tools page. Normal mode lists seven
    /// pages.
    /// </summary>
    private string[] NavPages() => _simple
        ? [SimpleHome, RemedyPage, SymptomPage, SafetyPage, ReportPage, HelpPage]
        : [Home, RemedyPage, SymptomPage, SafetyPage, ReportPage, ToolsPage, HelpPage];

    /// <summary>
    /// The cases are checked in order. Pages not listed here take their icon from IconFor.
    /// </summary>
    private string NavIcon(string page) => page switch
    {
        SimpleHome => "★",
        Home => "⌂",
        ReportPage => "▤",
        ToolsPage => "⚒",
        _ => IconFor(page)
    };

    /// <summary>
    /// Rows are stacked in this order: the rows from ToolsTop, then the feature-settings card, then
    /// one heading and card row per non-empty category.
    /// </summary>
    private void BuildTools()
    {
        // 상단 = 기능설정 (맨 처음·한 화면)
        var groups = new List<FlowLayoutPanel>(ToolsTop());
        var setRow = Flow();
        Card setCard = new() { Width = 310, Height = 150, Margin = new Padding(0, 0, 16, 16) };
        setCard.Controls.Add(CardTitle("⚙  " + FeatureSettingsTitle, 16, 12));
        setCard.Controls.Add(new Label
        {
            Text = Help.GetValueOrDefault(FeatureSettingsTitle, ""), Location = new Point(16, 44),
            Size = new Size(278, 52), ForeColor = Ink2, BackColor = Color.White, AutoEllipsis = true
        });
        var setBtn = FlatButton("열기");
        setBtn.Location = new Point(16, 102);
        // Unlike the other cards, this button runs the settings action directly rather than
        // switching to a section page.
        setBtn.Click += async (_, _) => await RunAsync(FeatureSettingsTitle, SettingsAsync, false);
        setCard.Controls.Add(setBtn);
        setRow.Controls.Add(setCard);
        groups.Add(setRow);
        // Main pages are removed once here, so no category can list them.
        var toolSections = _sections.Where(x => !MainPages.Contains(x.Section)).ToList();
        // Categories follow the ToolGroups order, with "그 밖" appended last. A section shows up
        // only if GroupOf returns one of these names.
        foreach (var cat in Zennerix.Core.Simple.MenuGuide.ToolGroups.Select(g => g.Group).Append("그 밖"))
        {
            // Sections are sorted by their position in the group's Items list. If no group matches
            // (as for "그 밖") or Items is null, the list is empty and every title gets -1. Titles
            // missing from the list also get -1, so they come first. OrderBy is stable, so ties
            // keep their _sections order. For example, with Items [B, A], sections A, B, C come
            // out as C, B, A.
            var items = toolSections.Where(x => Zennerix.Core.Simple.MenuGuide.GroupOf(x.Section) == cat)
                .OrderBy(x => Array.IndexOf(Zennerix.Core.Simple.MenuGuide.ToolGroups
                    .FirstOrDefault(t => t.Group == cat).Sections ?? [], x.Section)).ToList();
            // Empty categories get no heading, so no bare titles appear.
            if (items.Count == 0) continue;
            groups.Add(HeadRow(cat));
            var row = Flow();
            foreach (var s in items)
            {
                Card card = new() { Width = 310, Height = 150, Margin = new Padding(0, 0, 16, 16) };
                card.Controls.Add(CardTitle(s.Icon + "  " + s.Section, 16, 12));
                // Lists at most three action names. For example, five actions give "A · B · C 외
                // 2개".
                var desc = string.Join(" · ", s.Items.Take(3).Select(a => a.Item)) +
                           (s.Items.Length > 3 ? $" 외 {s.Items.Length - 3}개" : "");
                card.Controls.Add(new Label
                {
                    Text = desc, Location = new Point(16, 44), Size = new Size(278, 52),
                    ForeColor = Ink2, BackColor = Color.White, AutoEllipsis = true
                });
                var btn = FlatButton("열기");
                btn.Location = new Point(16, 102);
                // The handler keeps only the title, so a click opens that section's page by name.
                var title = s.Section;
                btn.Click += (_, _) => ShowPage(title);
                card.Controls.Add(btn);
                row.Controls.Add(card);
            }
            groups.Add(row);
        }
        // Groups are passed in list order, so the stacking order is the order they were added
        // above.
        Stack([.. groups]);
    }

    /// <summary>
    /// These wrappers give each apply or revert step the same Ctx-only shape. Some pass the
    /// context's helper, and some pass a key string to HelperApplyAsync.
    /// </summary>
    private async Task RunBootApplyAsync(Ctx c) => await BootApplyAsync(c);
    private async Task RunLoadApplyAsync(Ctx c) => await LoadApplyAsync(c, Helper(c));
    private async Task RunMoveApplyAsync(Ctx c) => await MoveApplyAsync(c, Helper(c));
    private async Task RunBrowserApplyAsync(Ctx c) => await BrowserApplyAsync(c, Helper(c));
    private async Task RunSenseApplyAsync(Ctx c) => await HelperApplyAsync(c, "sense");
    private async Task RunRestartApplyAsync(Ctx c) => await RestartApplyAsync(c, Helper(c));
    private async Task RunAsrApplyAsync(Ctx c) => await AsrApplyGuiAsync(c, Helper(c));
    private async Task RunLoggingApplyAsync(Ctx c) => await HelperApplyAsync(c, "logging");
    private async Task RunLsaApplyAsync(Ctx c) => await HelperApplyAsync(c, "lsa");
    private async Task RunHelperRevertAsync(Ctx c) => await HelperRevertAsync(c, null);
    /// <summary>
    /// A new client is built on every run. It uses the context's dry-run flag and echo, and is
    /// given the "update check" arguments as on a command line.
    /// </summary>
    private async Task RunUpdateCheckAsync(Ctx c)
        => await new UpdateClient(_paths,
            new Zennerix.Core.Safety.SystemClock(), c.DryRun, c.Echo).RunAsync(["update", "check"]);
}
