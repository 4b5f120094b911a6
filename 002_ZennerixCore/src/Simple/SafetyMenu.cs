namespace Zennerix.Core.Simple;

/// <summary>
/// 안전망 단원(백업·복구·되돌리기)의 기능 항목.
/// </summary>
/// <remarks>
/// <para>정식 항목은 여기 단 한 곳에 둡니다.
/// 이름을 바꿔도 옛 메뉴·기록이 풀리도록 <see cref="Renamed"/>로
/// 옛 이름을 현재 이름으로 풀어 줍니다.
/// </para></remarks>
public static class SafetyMenu
{
    /// <summary>팔레트 본문의 `허브 → 페이지` 경로에 쓰는 단원 이름.</summary>
    public const string Page = "백업·복구";

    /// <summary>
    /// These strings are both the Entry.Group values and the cases matched in Head. Changing one
    /// changes grouping and headings together.
    /// </summary>
    public const string Backup = "백업";
    public const string Recover = "복구";
    public const string Undo = "되돌리기";

    /// <summary>
    /// Title values must equal the palette titles exactly. When one of these strings changes, add
    /// the previous string to Renamed so older menus and records still resolve.
    /// </summary>
    public const string BackupWizard = "백업 마법사 (처음 설정)";
    public const string BackupDrive = "백업 드라이브 설정";
    public const string BackupNow = "지금 백업 (파일·설정)";
    public const string SystemImage = "시스템 이미지 만들기";
    public const string RestorePointCreate = "복원 지점 만들기";
    public const string BackupStatus = "백업 상태 확인";
    public const string BackupTest = "백업 복원 테스트";
    public const string BitLockerKey = "BitLocker 복구 키 확인";

    public const string RestoreWizard = "복원 마법사 (무엇을 되살릴지)";
    public const string RestoreFiles = "파일 복원";
    public const string ReinstallApps = "앱 다시 설치";
    public const string ReinstallDrivers = "드라이버 다시 설치";
    public const string SystemRestore = "시스템 복원 (복원 지점으로)";
    public const string RecoveryOptions = "Windows 복구 옵션 (PC 초기화·고급 시작)";
    public const string Troubleshoot = "문제 해결 안내 (오류별)";
    public const string SymptomRecovery = "증상별 복구 순서";
    public const string KnowledgeSearch = "문제 해결 지식 찾기";
    public const string MemoryTest = "Windows 메모리 진단";

    public const string UndoChanges = "변경 내용 되돌리기 (설정·드라이버·업데이트)";
    public const string UndoStartup = "시작 프로그램 원래대로";
    public const string UndoHelper = "보안·성능 설정 원래대로 (장애조치 도우미)";
    public const string UndoHarden = "보안 강화 원래대로";
    public const string UndoDefense = "방어 조치 해제 (격리·차단 풀기)";
    public const string UndoPack = "학습팩 이전 버전으로";
    /// <summary>
    /// This is the last-resort counterpart to UndoChanges. It uses the same system restore window
    /// as SystemRestore, but it is limited to points before the baseline time.
    /// </summary>
    public const string UndoToBaseline = "기준 시각으로 시스템 복원";

    /// <summary>옛 이름 → 현재 이름.</summary>
    public static readonly IReadOnlyDictionary<string, string> Renamed =
        new Dictionary<string, string>
        {
            ["백업 도우미 (등록 → 백업 → 복원 검증)"] = BackupWizard,
            ["백업 드라이브 등록"] = BackupDrive,
            ["지금 백업 (설정·파일)"] = BackupNow,
            ["지금 백업 + 시스템 이미지"] = SystemImage,
            ["백업 상태"] = BackupStatus,
            ["복원 검증 (표본 복원 시험)"] = BackupTest,
            ["BitLocker 복구 키 보기"] = BitLockerKey,
            ["복원 도우미 (무엇을 되살릴지 고르기)"] = RestoreWizard,
            ["파일 꺼내기 (복원)"] = RestoreFiles,
            ["복원 지점으로 되돌리기"] = SystemRestore,
            ["Windows 복구 설정 열기"] = RecoveryOptions,
            ["오류별 조치 안내"] = Troubleshoot,
            ["증상별 복구 안내"] = SymptomRecovery,
            ["조치 지식 찾기"] = KnowledgeSearch,
            ["메모리 진단 (재부팅)"] = MemoryTest,
        };

    /// <summary>
    /// Related lists other entries by Title, not by Key, so those values must match existing title
    /// constants. Key stays fixed when a title is renamed.
    /// </summary>
    public sealed record Entry(
        string Group,      // 백업 / 복구 / 되돌리기
        string Key,
        string Title,      // 팔레트 제목과 정확히 일치
        string What,       // 이 Zennerix 기능이 하는 일
        string When,       // 쓰는 상황(어르신용 풀이)
        string Windows,    // 같은 일을 하던 Windows 메뉴 설명
        string[] Related,
        bool Primary = false); // 마법사 등 먼저 눌러야 할 항목

    /// <summary>
    /// An unknown group string gives an empty sequence rather than an error. The filter runs again
    /// on every enumeration.
    /// </summary>
    public static IEnumerable<Entry> Of(string group) => All.Where(e => e.Group == group);

    /// <summary>
    /// Matching is exact and ordinal, so an old or slightly different title returns null. Pass
    /// stored names through Canon first. If two entries shared a title, the first one in All would
    /// win.
    /// </summary>
    public static Entry? Find(string title) => All.FirstOrDefault(e => e.Title == title);

    /// <summary>옛 이름이면 현재 이름으로 풀고, 아니면 그대로 돌려줍니다.</summary>
    public static string Canon(string title) => Renamed.TryGetValue(title, out var n) ? n : title;

    /// <summary>
    /// Any value other than Backup or Recover falls through to the third heading, including unknown
    /// or empty groups.
    /// </summary>
    public static string Head(string group) => group switch
    {
        Backup => "① 백업 — 문제가 생기기 전에 복사해 두기",
        Recover => "② 복구 — 문제가 생긴 뒤 다시 살리기",
        _ => "③ 되돌리기 — 방금 바꾼 설정·설치를 취소",
    };

    /// <summary>단원 도입 문장.</summary>
    public static string Intro => "백업은 미리 복사해 두는 것, 복구는 고장 난 뒤 다시 살리는 것, " +
        "되돌리기는 방금 바꾼 것을 취소하는 것입니다. 파일을 되살리려면 백업이 있어야 하고, " +
        "시스템을 되돌리려면 복원 지점이 있어야 합니다.";

    /// <summary>지금 상태에서 먼저 할 한 가지(사실에서만 도출 — 기록이 없으면 단정하지 않습니다).</summary>
    public static (string Why, string Command) Next(bool backupRegistered, int? backupDaysSince,
        int interval, bool restorePointExists)
    {
        // The checks run from most to least serious, and only the first failing fact is reported.
        // A missing restore point is raised only once the file backup is current.
        if (!backupRegistered)
            return ("백업이 없습니다. 파일을 잃으면 되살릴 수 없습니다 — 외장 드라이브를 연결하고 백업 마법사로 시작하세요.", BackupWizard);
        // Null means the drive is registered but no backup has been recorded. It is not treated as
        // zero days.
        if (backupDaysSince is null)
            return ("백업 드라이브는 있지만 아직 백업하지 않았습니다.", BackupNow);
        // The comparison is strict, so a backup exactly interval days old still counts as current.
        // With an interval of 7, day 7 passes and day 8 asks for a backup.
        if (backupDaysSince > interval)
            return ($"마지막 백업이 {backupDaysSince}일 전입니다 (간격 {interval}일). 드라이브를 연결하고 지금 백업하세요.", BackupNow);
        if (!restorePointExists)
            return ("복원 지점이 없습니다. 시스템을 되돌릴 수 있게 하나 만들어 두세요.", RestorePointCreate);
        // Reached only when a backup exists, is within the interval and a restore point exists.
        // The day count may be 0 for a backup made today.
        return ($"백업 준비됨 (마지막 백업 {backupDaysSince}일 전). 한 달에 한 번 복원 테스트를 권합니다.", BackupTest);
    }

    /// <summary>
    /// Entries are built only from the const titles, so placing this field after the methods is
    /// harmless. Each group's list order is the order Of returns, and each group has exactly one
    /// Primary entry.
    /// </summary>
    public static readonly IReadOnlyList<Entry> All =
    [
        new Entry(Backup, "backup-wizard", BackupWizard,
            "외장 드라이브 등록 → 첫 백업 → 복원 테스트까지 순서대로 안내합니다.",
            "처음 백업을 준비할 때. 무엇부터 할지 모르면 이것부터.",
            "Windows: 설정 › 계정 › Windows 백업 / 파일 히스토리와 같은 일",
            [BackupDrive, BackupNow, BackupTest], true),

        new Entry(Backup, "backup-drive", BackupDrive,
            "백업을 저장할 USB 외장 드라이브를 정합니다. 읽기·쓰기 오류 기록이 있는 드라이브는 받지 않습니다.",
            "처음 한 번, 또는 백업 드라이브를 바꿀 때.",
            "Windows: 파일 히스토리 › 드라이브 선택",
            [BackupNow, BackupStatus]),

        new Entry(Backup, "backup-now", BackupNow,
            "문서·사진·바탕 화면 같은 개인 파일과 설치된 앱 목록·드라이버 목록·주요 설정을 백업 드라이브로 복사합니다 (바뀐 것만).",
            "정기적으로 (기본 7일마다 자동), 중요한 작업 전, 백업이 오래됐다고 나올 때.",
            "Windows: 파일 히스토리 › 지금 백업",
            [BackupStatus, BackupTest]),

        new Entry(Backup, "backup-image", SystemImage,
            "Windows 가 설치된 드라이브 전체를 통째로 복사합니다 (프로그램·설정 포함). 두 번째부터는 바뀐 부분만 더 저장해 3번 만들어도 3배가 되지 않습니다 (예: 100GB → 110GB → 120GB). 디스크가 고장 나도 이 상태로 되살릴 수 있습니다. 시간이 오래 걸립니다.",
            "PC 를 처음 정리한 뒤, 큰 업데이트·교체 전, 몇 달에 한 번.",
            "Windows: 제어판 › 백업 및 복원 › 시스템 이미지 만들기",
            [RecoveryOptions, BackupStatus]),

        new Entry(Backup, "restore-point", RestorePointCreate,
            "지금의 Windows 시스템 파일·레지스트리·드라이버 상태를 저장합니다 (개인 파일은 들어가지 않음). 1~2분.",
            "프로그램·드라이버 설치나 설정 변경 직전. Zennerix 는 위험한 조치 전에 자동으로 만듭니다.",
            "Windows: 시스템 속성 › 시스템 보호 › 만들기",
            [SystemRestore, UndoChanges]),

        new Entry(Backup, "backup-status", BackupStatus,
            "백업 드라이브, 마지막 백업 시각·크기, 다음 백업 예정을 보여 줍니다 (바꾸지 않음).",
            "백업이 잘 되고 있는지 궁금할 때.",
            "Windows: 파일 히스토리 › 상태",
            [BackupNow, BackupTest]),

        new Entry(Backup, "backup-test", BackupTest,
            "백업에서 파일 몇 개를 실제로 꺼내 원본과 같은지 확인합니다 (원본은 건드리지 않음).",
            "백업을 처음 만든 뒤, 한 달에 한 번. '백업은 있는데 복원이 안 되는' 일을 막습니다.",
            "Windows: 해당 기능 없음 (Zennerix 전용)",
            [RestoreFiles, BackupNow]),

        new Entry(Backup, "bitlocker-key", BitLockerKey,
            "드라이브 암호화(BitLocker) 복구 키를 확인하고 안전한 곳에 적어 두게 안내합니다. 이 키가 없으면 복구할 때 디스크를 못 열 수 있습니다.",
            "처음 한 번, PC 를 고치러 맡기거나 메인보드·TPM 을 바꾸기 전.",
            "Windows: 제어판 › BitLocker 드라이브 암호화 › 복구 키 백업",
            [RecoveryOptions]),

        new Entry(Recover, "restore-wizard", RestoreWizard,
            "무엇이 문제인지(파일을 지움 · 앱이 사라짐 · Windows 가 이상함 · 부팅이 안 됨) 고르면 맞는 복구 방법으로 안내합니다.",
            "어떤 복구를 써야 할지 모를 때. 이것부터.",
            "Windows: 설정 › 시스템 › 복구 와 비슷한 안내",
            [RestoreFiles, SystemRestore, RecoveryOptions], true),

        new Entry(Recover, "restore-files", RestoreFiles,
            "백업에서 지운 파일·바뀐 파일·랜섬웨어로 망가진 파일을 골라 되살립니다. 백업이 있어야 합니다.",
            "파일을 실수로 지웠거나 덮어썼을 때, 랜섬웨어 피해 뒤.",
            "Windows: 파일 히스토리 › 개인 파일 복원",
            [BackupStatus, BackupNow]),

        new Entry(Recover, "reinstall-apps", ReinstallApps,
            "백업해 둔 앱 목록으로 프로그램을 다시 설치합니다 (winget 으로 받을 수 있는 앱).",
            "새 PC 로 옮겼거나 Windows 를 초기화한 뒤.",
            "Windows: Microsoft Store › 라이브러리 › 다시 설치",
            [ReinstallDrivers, RestoreFiles]),

        new Entry(Recover, "reinstall-drivers", ReinstallDrivers,
            "백업해 둔 드라이버를 다시 설치합니다.",
            "Windows 를 초기화한 뒤 장치(소리·랜·프린터 등)가 안 될 때.",
            "Windows: 장치 관리자 › 드라이버 업데이트 › 컴퓨터에서 찾아보기",
            [ReinstallApps, UndoChanges]),

        new Entry(Recover, "system-restore", SystemRestore,
            "Windows 를 예전 복원 지점의 상태로 돌립니다. 그 뒤에 설치한 프로그램·드라이버는 사라지고, 개인 파일은 그대로입니다. 진행하면 PC 가 다시 시작됩니다.",
            "업데이트·설치 뒤 Windows 가 계속 이상할 때 (원인을 모를 때).",
            "Windows: 시스템 복원 (rstrui)",
            [RestorePointCreate, UndoChanges]),

        new Entry(Recover, "recovery-options", RecoveryOptions,
            "Windows 설정의 복구 화면을 엽니다: 업데이트로 문제 해결 · 이 PC 초기화 · 고급 시작 옵션(안전 모드·시동 복구·이미지 복구).",
            "시스템 복원으로도 안 될 때, 부팅 문제, 시스템 이미지로 되살릴 때.",
            "Windows: 설정 › 시스템 › 복구",
            [SystemImage, BitLockerKey]),

        new Entry(Recover, "troubleshoot", Troubleshoot,
            "이 PC 에서 나온 오류(블루스크린·업데이트 실패·디스크 오류 등)별로 원인과 해결 순서를 보여 줍니다.",
            "점검에서 오류가 보였는데 무엇부터 할지 모를 때.",
            "Windows: 설정 › 시스템 › 문제 해결",
            [KnowledgeSearch, SymptomRecovery]),

        new Entry(Recover, "symptom-recovery", SymptomRecovery,
            "증상(부팅 안 됨 · 화면이 안 나옴 · 인터넷 안 됨 등)별 복구 순서를 처음부터 끝까지 보여 줍니다.",
            "PC 가 평소와 다를 때, 직접 따라 하고 싶을 때.",
            "Windows: 해당 기능 없음 (Zennerix 안내)",
            [Troubleshoot, RecoveryOptions]),

        new Entry(Recover, "knowledge", KnowledgeSearch,
            "낱말이나 이벤트 ID(예: 블루스크린, 업데이트, 153)로 해결 방법을 찾습니다.",
            "오류 메시지·이벤트 번호를 알고 있을 때.",
            "Windows: 이벤트 뷰어의 이벤트 ID 로 찾기",
            [Troubleshoot]),

        new Entry(Recover, "memory-test", MemoryTest,
            "메모리(RAM) 불량을 검사합니다. PC 가 다시 시작되고 10~20분 걸립니다.",
            "블루스크린이 자주 나거나 프로그램이 이유 없이 꺼질 때.",
            "Windows: Windows 메모리 진단 (mdsched)",
            [Troubleshoot]),

        new Entry(Undo, "undo-changes", UndoChanges,
            "기준 시각 뒤에 바뀐 설정·프로그램·드라이버·업데이트·시작 항목 중 고른 것만 원래대로 돌립니다 (의심 변경이 위에). 드라이버 롤백·업데이트 제거 포함.",
            "무언가 설치·업데이트한 뒤 문제가 생겼을 때. 원인이 짐작될 때 가장 먼저.",
            "Windows: 장치 관리자 › 드라이버 롤백 / 설정 › Windows 업데이트 › 업데이트 기록 › 업데이트 제거",
            [RestorePointCreate, SystemRestore], true),

        new Entry(Undo, "undo-startup", UndoStartup,
            "Zennerix 가 '부팅 빠르게 하기'로 끈 시작 프로그램을 다시 켭니다.",
            "부팅 정리 뒤 필요한 프로그램이 자동으로 안 켜질 때.",
            "Windows: 작업 관리자 › 시작 앱 › 사용",
            [UndoChanges]),

        new Entry(Undo, "undo-helper", UndoHelper,
            "장애조치 설정 도우미가 바꾼 설정(공격 차단 규칙 · 랜섬웨어 방지 폴더 · 탐지 기록 · 저장소 센스 · 재시작 예약 등)을 바꾸기 전으로 돌립니다.",
            "도우미 적용 뒤 프로그램이 막히거나 동작이 달라졌을 때.",
            "Windows: Windows 보안 › 바이러스 및 위협 방지 설정 / 앱 및 브라우저 컨트롤",
            [UndoHarden, UndoChanges]),

        new Entry(Undo, "undo-harden", UndoHarden,
            "'예방 강화'로 켠 보안 설정을 적용 전 값으로 돌립니다.",
            "예방 강화 뒤 업무 프로그램이 제대로 안 될 때.",
            "Windows: 로컬 보안 정책 / Windows 보안 설정",
            [UndoHelper]),

        new Entry(Undo, "undo-defense", UndoDefense,
            "보안 사건 때 실행한 방어 조치(네트워크 격리 · IP 차단 · 프로그램 차단)를 풉니다.",
            "오탐으로 판정됐거나 사건이 끝나 정상 업무로 돌아갈 때.",
            "Windows: Windows Defender 방화벽 › 고급 설정 (규칙 삭제)",
            [UndoHarden]),

        new Entry(Undo, "undo-pack", UndoPack,
            "설치한 학습팩(탐지 규칙·상담 낱말)을 이전 버전으로 돌립니다.",
            "새 학습팩 뒤 오탐이 늘었을 때.",
            "Windows: 해당 기능 없음 (Zennerix 전용)",
            []),

        new Entry(Undo, "undo-baseline", UndoToBaseline,
            "변경이 많이 얽혀 원인을 좁히기 어려울 때, 기준 시각 이전의 복원 지점으로 Windows 전체를 돌립니다 (시스템 복원 창, PC 다시 시작).",
            "'변경 내용 되돌리기'로 해결되지 않을 때 마지막 방법.",
            "Windows: 시스템 복원 (rstrui)",
            [UndoChanges, SystemRestore]),
    ];
}
