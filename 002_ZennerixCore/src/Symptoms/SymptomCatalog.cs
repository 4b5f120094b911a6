using Zennerix.Core.Planning;

namespace Zennerix.Core.Symptoms;

/// <summary>증상 목록. 표는 (분류, 증상, 연관 어구, 원인 id들).</summary>
public static class SymptomCatalog
{
    /// <summary>분류 | 증상 | 연관 어구(쉼표) | 원인 id(쉼표)</summary>
    private const string Table = """
느림·멈춤|PC 전체가 느려요|느려,느림,느리,버벅,렉걸,굼떠,답답,컴퓨터가느,컴퓨터느,pc가느,노트북이느,컴퓨터가버벅|high-mem,high-cpu,disk-busy,low-space,startup,uptime,hdd,malware,program-change
느림·멈춤|프로그램 실행이 오래 걸려요|실행이오래,실행느,열리는데오래,켜지는데오래,로딩|disk-busy,hdd,low-space,high-mem,malware
느림·멈춤|마우스·화면이 자꾸 멈칫해요|멈칫,뚝뚝,끊겨요,버벅|high-cpu,high-mem,disk-busy,tdr,thermal
느림·멈춤|PC가 완전히 멈춰요 (아무것도 안 눌려요)|완전히멈,먹통,프리징,얼어,굳어,멈춰|thermal,whea,memtest,disk-errors,tdr,driver-change
느림·멈춤|CPU 사용률이 100%예요|cpu100,씨피유,cpu사용,cpu가높,cpu높|high-cpu,malware,startup,program-change
느림·멈춤|메모리가 부족하다고 나와요|메모리부족,메모리가부족,램부족,메모리사용,메모리가높|high-mem,ram-small,program-change
느림·멈춤|디스크 사용률이 100%예요|디스크100,디스크사용,하드100,디스크가100|disk-busy,hdd,disk-health,malware,update-fail
느림·멈춤|오래 켜 두면 점점 느려져요|점점느려,오래켜,시간이지나면,하루종일|uptime,high-mem,program-change
느림·멈춤|인터넷 브라우저가 느려요|브라우저느,크롬느,엣지느,웹이느,인터넷창|browser,high-mem,proxy,internet,malware
느림·멈춤|엑셀·워드가 느리거나 멈춰요|엑셀느,워드느,오피스느,엑셀멈,워드멈,엑셀,워드,오피스,엑셀이느,워드가느,느려,느림|office,high-mem,program-change
느림·멈춤|파일 탐색기(폴더 열기)가 느려요|탐색기,폴더느,폴더열기,폴더가느|disk-busy,hdd,disk-errors,low-space,program-change
느림·멈춤|파일 복사·저장이 너무 느려요|복사느,저장느,파일복사,옮기기느,복사가느|disk-busy,disk-health,disk-errors,hdd,error-device
느림·멈춤|'응답 없음'이 자주 떠요|응답없음,응답이없|app-crash,high-mem,disk-busy,program-change
느림·멈춤|게임·영상 작업이 끊겨요|게임,프레임,영상편집,렌더링|thermal,tdr,old-driver,high-cpu,driver-change
부팅·전원|부팅이 너무 느려요|부팅느,부팅이오래,부팅시간,부팅이느,켜지는데오래|startup,slow-boot,hdd,low-space,update-fail,program-change
부팅·전원|켜자마자 프로그램이 많이 떠요|시작프로그램,켜자마자,자동실행,부팅하면|startup,program-change,malware
부팅·전원|PC가 갑자기 꺼져요|갑자기꺼,꺼져,전원이나가,꺼짐,뚝꺼|shutdown,thermal,battery,whea,power-supply
부팅·전원|PC가 저절로 다시 시작돼요|재부팅돼,저절로재부팅,다시시작돼,리부팅,재시작돼|bsod,shutdown,thermal,uptime,whea
부팅·전원|종료가 안 되거나 오래 걸려요|종료가안,종료오래,끄기가안,시스템종료,안꺼져|uptime,update-fail,app-crash,service-stopped
부팅·전원|절전 모드에서 안 깨어나요|절전,깨어나지,슬립,대기모드,잠자기|old-driver,error-device,power-settings
부팅·전원|켜지는데 화면이 검어요|검은화면,블랙스크린,화면이안나,화면안켜,까만화면,모니터가안,모니터안나,모니터가안나와|monitor-cable,tdr,old-driver,display-settings
부팅·전원|'자동 복구 준비 중'만 반복돼요|자동복구,복구준비,부팅반복,무한부팅,무한재부팅|system-files,disk-errors,winre,restorepoint,disk-health
부팅·전원|전원 버튼을 눌러도 켜지지 않아요|전원이안,전원버튼,컴퓨터가안켜,pc가안켜,노트북이안켜,본체가안켜,컴퓨터가켜지지,전원이안들어|power-supply,battery
부팅·전원|업데이트 후 부팅이 안 돼요|업데이트후부팅,업데이트하고안켜,업데이트후안켜|update-recent,driver-change,winre,restorepoint
부팅·전원|Windows 로그인이 오래 걸려요|로그인오래,로그인느,환영합니다,로그온|startup,program-change,disk-busy,low-space
부팅·전원|켤 때 BitLocker 복구 키를 물어봐요|비트락커,bitlocker,복구키|bitlocker-guide
인터넷·네트워크|인터넷이 자꾸 끊겨요|인터넷끊,인터넷이끊,연결끊,접속끊,자주끊|internet,nic-slow,driver-change,proxy,wifi
인터넷·네트워크|인터넷이 아예 안 돼요|인터넷안,인터넷이안,인터넷연결,네트워크안,인터넷불가|internet,proxy,hosts,firewall,driver-change,error-device
인터넷·네트워크|특정 사이트만 안 열려요|사이트만,특정사이트,어떤사이트,홈페이지안,사이트가안|hosts,proxy,clock,internet
인터넷·네트워크|인터넷 속도가 느려요|인터넷느,다운로드느,속도느,인터넷속도,인터넷이느,인터넷이너무느,인터넷이너무|nic-slow,internet,proxy,malware,wifi
인터넷·네트워크|와이파이가 안 잡혀요|와이파이,wifi,무선랜,와이파이안,와이파이가끊,와이파이끊|wifi,error-device,driver-change,old-driver
인터넷·네트워크|유선 랜(이더넷) 연결이 안 돼요|랜선,유선,이더넷,랜카드|nic-slow,error-device,driver-change,internet
인터넷·네트워크|'인증서 오류'·'비공개 연결이 아닙니다'가 떠요|인증서,비공개,보안연결,ssl,https|clock,proxy,hosts
인터넷·네트워크|공유 폴더·NAS에 접속이 안 돼요|공유폴더,nas,네트워크드라이브,공유드라이브|net-profile,firewall,service-stopped,internet
인터넷·네트워크|원격 데스크톱 연결이 안 돼요|원격데스크톱,rdp,원격접속,원격연결|net-profile,firewall,service-stopped,internet
인터넷·네트워크|VPN 연결 뒤 인터넷이 안 돼요|vpn,가상사설망|proxy,internet,program-change
인터넷·네트워크|화상회의(줌·팀즈)가 끊겨요|zoom,팀즈,teams,화상회의,회의,줌회의,줌할때,줌이끊|nic-slow,internet,high-cpu,wifi,camera
인터넷·네트워크|메일 보내기·받기가 안 돼요|메일안,송수신,메일이안,메일오류|internet,proxy,clock,outlook,office
화면·그래픽|화면이 깜빡여요|깜빡,깜박,화면이깜|tdr,old-driver,monitor-cable,driver-change
화면·그래픽|화면이 잠깐 꺼졌다 켜져요|꺼졌다켜,잠깐꺼,화면이꺼졌,화면이꺼,화면꺼|tdr,driver-change,monitor-cable
화면·그래픽|해상도가 이상하거나 글자가 흐려요|해상도,흐려,글자가흐,화면이크,글씨가흐|display-settings,old-driver,error-device
화면·그래픽|듀얼 모니터가 인식되지 않아요|듀얼,모니터인식,두번째모니터,모니터두,보조모니터|display-settings,monitor-cable,old-driver,error-device
화면·그래픽|화면 색이 이상해요|색이이상,색깔,누렇,색감,색이변|display-settings,monitor-cable
화면·그래픽|화면에 줄이 가요|줄이가,세로줄,가로줄,화면줄|monitor-cable,tdr
화면·그래픽|그래픽 드라이버 오류가 떠요|그래픽드라이버,디스플레이드라이버,드라이버응답,그래픽카드|tdr,old-driver,driver-change
화면·그래픽|화면 밝기가 안 바뀌어요|밝기,어두워,화면어둡|display-settings,error-device,old-driver
오류·충돌|블루스크린(파란 화면)이 떠요|블루스크린,파란화면,bsod,중지코드,파란색화면|bsod,driver-change,memtest,disk-errors,whea,system-files,update-recent
오류·충돌|특정 프로그램이 자꾸 꺼져요|프로그램꺼,강제종료,자꾸꺼,튕겨,팅겨|app-crash,program-change,update-recent,system-files,high-mem
오류·충돌|프로그램이 실행되지 않아요|프로그램실행,실행이안,실행안,안열려,카톡,카카오톡,앱이안켜,프로그램이안켜,프로그램이안열,안켜져|program-change,vcredist,system-files,uac
오류·충돌|'DLL이 없습니다' 오류가 떠요|dll,msvcp,vcruntime,런타임|vcredist,system-files
오류·충돌|'권한이 없습니다'·'액세스 거부' 오류가 떠요|권한,액세스거부,관리자권한,접근거부|uac,program-change
오류·충돌|오류 메시지가 자주 떠요|오류메시지,에러,오류가자주,오류창|stability,app-crash,system-files
오류·충돌|작업 표시줄·바탕화면 아이콘이 사라져요|작업표시줄,아이콘사라,바탕화면사라,아이콘이없|system-files,app-crash,uptime
오류·충돌|시작 메뉴·검색이 안 눌려요|시작메뉴,검색안,윈도우키,시작버튼|system-files,update-recent,uptime
오류·충돌|설정 앱이 열리지 않아요|설정앱,설정이안열,설정창|system-files,update-recent
오류·충돌|'서비스가 멈췄다'는 알림이 와요|서비스멈,서비스가중지,서비스중지,서비스오류|service-stopped,program-change
저장공간·디스크|C 드라이브 공간이 부족해요|공간부족,용량부족,c드라이브,빨간색,디스크가득,용량이없|low-space
저장공간·디스크|디스크에서 이상한 소리가 나요|딸깍,드르륵,이상한소리,하드소리,디스크소리|disk-health,disk-errors,hdd
저장공간·디스크|파일이 열리지 않거나 깨져요|파일깨,파일이안열,손상된파일,파일손상|disk-errors,disk-health,system-files,malware
저장공간·디스크|외장 하드·USB가 인식되지 않아요|외장하드,usb인식,usb가안,외장안,외장디스크|error-device,usb-guidance,old-driver
저장공간·디스크|외장 하드가 느리거나 자꾸 끊겨요|외장느,외장끊,usb끊,외장이느|disk-errors,error-device,usb-guidance
저장공간·디스크|드라이브(D: 등)가 사라졌어요|드라이브사라,d드라이브,드라이브안보,드라이브가없|disk-health,disk-errors,error-device
저장공간·디스크|휴지통·임시 파일이 너무 많아요|휴지통,임시파일,정리,찌꺼기|low-space
저장공간·디스크|백업이 안 되거나 오래됐어요|백업안,백업실패,백업오래,백업이안|backup,disk-errors
업데이트|Windows 업데이트가 실패해요|업데이트실패,업데이트오류,업데이트가안,0x8|update-fail,low-space,system-files,uptime
업데이트|같은 업데이트가 계속 다시 설치돼요|계속설치,반복설치,업데이트반복,또설치|update-fail,uptime
업데이트|업데이트 뒤 문제가 생겼어요|업데이트후,업데이트하고,업데이트뒤|update-recent,driver-change,app-crash
업데이트|'다시 시작 필요' 알림이 계속 떠요|재부팅필요,다시시작필요,재시작필요,다시시작하라|uptime
업데이트|Windows 버전이 오래됐다고 나와요|윈도우버전,지원종료,윈도우10종료,버전이오래|win-version
업데이트|드라이버를 업데이트한 뒤 이상해요|드라이버업데이트,드라이버설치후,드라이버바꾼|driver-change,tdr,error-device
보안·악성|광고 창이 계속 떠요|광고,팝업,광고창|malware,browser,startup,program-change
보안·악성|바이러스에 걸린 것 같아요|바이러스,악성,해킹,랜섬,감염|malware,av-off,program-change,hosts
보안·악성|백신이 꺼져 있다고 나와요|백신꺼,디펜더,실시간보호,백신이꺼|av-off
보안·악성|방화벽이 꺼져 있다고 나와요|방화벽|firewall
보안·악성|브라우저 시작 페이지·검색 엔진이 바뀌었어요|시작페이지,홈페이지가바뀌,검색엔진|browser,malware,proxy,default-apps
보안·악성|모르는 프로그램이 설치돼 있어요|모르는프로그램,설치한적,이상한프로그램,모르는앱|program-change,malware,startup
보안·악성|'Windows 정품 인증' 알림이 떠요|정품,인증필요,라이선스인증,워터마크|activation
보안·악성|프로그램이 허락 없이 실행돼요 (UAC 꺼짐)|uac,사용자계정컨트롤,권한창이안|uac
프린터·주변장치|프린터가 인쇄를 안 해요|인쇄안,프린터안,출력안,인쇄가안,프린터가안|print-queue,printer-offline,service-stopped,error-device
프린터·주변장치|인쇄 대기열에 문서가 멈춰 있어요|대기열,인쇄대기,인쇄멈,인쇄가멈|print-queue
프린터·주변장치|프린터가 '오프라인'으로 나와요|오프라인|printer-offline,internet
프린터·주변장치|스캐너가 인식되지 않아요|스캐너,스캔|error-device,old-driver,usb-guidance
프린터·주변장치|키보드가 안 되거나 일부 키가 안 눌려요|키보드,자판,키가안|keyboard-mouse,error-device
프린터·주변장치|마우스가 안 움직이거나 끊겨요|마우스,커서|keyboard-mouse,error-device,high-cpu
프린터·주변장치|노트북 터치패드가 안 돼요|터치패드|touchpad,error-device
프린터·주변장치|블루투스 기기가 연결되지 않아요|블루투스,bluetooth,에어팟,무선이어폰|bluetooth,error-device,driver-change
프린터·주변장치|USB 장치를 꽂아도 인식이 안 돼요|usb꽂,장치인식,알수없는장치,usb장치,usb를인식,usb인식,인식못,인식이안|error-device,usb-guidance,old-driver
프린터·주변장치|도킹·허브에 연결하면 이상해요|도킹,허브,c타입|error-device,old-driver,usb-guidance
소리·카메라|소리가 안 나요|소리안,소리가안,스피커,음소거,무음|sound,error-device,old-driver
소리·카메라|마이크가 안 돼요|마이크|mic,error-device
소리·카메라|카메라(웹캠)가 안 돼요|카메라,웹캠|camera,error-device
소리·카메라|소리가 끊기거나 지지직거려요|지지직,잡음,소리끊,소리가끊|sound,high-cpu,old-driver
소리·카메라|이어폰을 꽂아도 스피커로 소리가 나요|이어폰,헤드셋|sound
앱·Office|엑셀·워드가 작업 중 꺼져요|엑셀꺼,워드꺼,파워포인트,오피스꺼,엑셀이꺼,엑셀,워드,오피스,꺼져|office,app-crash,program-change
앱·Office|Outlook이 느리거나 용량이 꽉 찼대요|아웃룩,outlook,사서함|outlook,office
앱·Office|날짜·시간이 계속 틀려요|시간이틀,시계,날짜가틀,시간틀|clock
앱·Office|프로그램 설치가 안 돼요|설치가안,설치실패,설치안돼,설치오류|low-space,uac,update-fail,system-files
앱·Office|PDF·사진이 엉뚱한 프로그램으로 열려요|pdf,기본앱,연결프로그램,다른프로그램으로|default-apps
배터리·발열|노트북 배터리가 빨리 닳아요|배터리,빨리닳,충전,배터리가|battery,high-cpu,startup,power-settings
배터리·발열|PC가 뜨겁고 팬 소리가 커요|뜨거,발열,팬소리,팬소음,소음|thermal,high-cpu,malware
""";

    /// <summary>
    /// Checks are split on ';' while changes and incidents are split on ','. Each check is a
    /// "group|label" pair, and its label is free text. An empty string gives an empty array, so ""
    /// means "none". Every id must be unique: ToDictionary throws on a duplicate key, and like a
    /// bad table row, that breaks type initialization for the whole class.
    /// </summary>
    private static SymptomCause C(string id, string title, string checks, string changes, string incidents,
        FixKey? fix, string? replace, string? uri, string? uriLabel, string? steps)
        => new(id, title, Split(checks, ';'), Split(changes, ','), Split(incidents, ','), fix, replace, uri, uriLabel, steps);

    /// <summary>
    /// TrimEntries runs before RemoveEmptyEntries, so entries that are only whitespace are dropped
    /// too. For example, "a, ,b," gives ["a","b"], and "" or "  " gives an empty array. Trimming
    /// each line in All also strips a trailing '\r', so the table splits the same way with CRLF
    /// line endings.
    /// </summary>
    private static string[] Split(string s, char sep)
        => s.Split(sep, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// This is rebuilt from All on every access and is not cached. Categories appear once each, in
    /// the order they are first met in the table. A category that shows up again further down does
    /// not add a second entry, but its rows stay where they are in All.
    /// </summary>
    public static IEnumerable<string> Categories => All.Select(s => s.Category).Distinct();

    /// <summary>
    /// This is a linear search with an ordinal, case-sensitive match on the positional ids
    /// ("s001"...). It returns null when no row has that id, including when the id came from an
    /// older table layout.
    /// </summary>
    public static Symptom? Get(string id) => All.FirstOrDefault(s => s.Id == id);

    /// <summary>원인 카탈로그(id → 감사 결과 + 제안).</summary>
    public static readonly IReadOnlyDictionary<string, SymptomCause> Causes = new SymptomCause[]
    {
        C("low-space", "C 드라이브 공간 부족", "디스크|* 드라이브 용량;디스크|정리 가능한 파일", "", "low-space", FixKey.Cleanup, null, "ms-settings:storagesense", "저장소 설정 열기",
            "빠른 정리로 임시 파일을 지우고, 큰 파일(동영상·설치 파일)은 다른 드라이브로 옮기세요."),
        C("high-mem", "메모리 과다 사용", "성능|메모리 사용률", "chg-program,chg-startup", "high-load", null, null, "taskmgr.exe", "작업 관리자 열기",
            "작업 관리자 [프로세스]에서 메모리를 많이 쓰는 프로그램을 닫고, 오래 켜 두었으면 다시 시작하세요."),
        C("ram-small", "설치된 메모리가 작음", "성능|설치된 메모리", "", "", null, "메모리(RAM) 증설", null, "",
            "Windows 11은 8GB 이상에서 원활합니다. 메모리 증설을 검토하세요."),
        C("high-cpu", "CPU 과부하", "성능|CPU 사용률 (현재)", "chg-program,chg-task", "high-load", null, null, "taskmgr.exe", "작업 관리자 열기",
            "작업 관리자 [프로세스]를 CPU 순으로 정렬해 많이 쓰는 프로그램을 확인하세요. 모르는 프로그램이면 백신 검사를 하세요."),
        C("disk-busy", "디스크 사용률 과다", "성능|디스크 사용률 (현재)", "", "high-load", null, null, "taskmgr.exe", "작업 관리자 열기",
            "작업 관리자 [성능] > 디스크와 [프로세스]의 디스크 열을 확인하세요. 업데이트·백신 검사 중이면 끝날 때까지 기다리세요."),
        C("hdd", "하드디스크(HDD)에 Windows 설치", "성능|Windows 설치 디스크 종류", "", "", null, "SSD로 교체", null, "",
            "하드디스크는 SSD보다 수 배 느립니다. SSD 교체가 가장 효과가 큽니다 (백업 후 이미지 복원)."),
        C("startup", "시작 프로그램 과다", "성능|시작 프로그램;성능|부팅을 늦춘 항목 (30일)", "chg-startup", "slow-boot", null, null, "ms-settings:startupapps", "시작 앱 설정 열기",
            "설정 > 앱 > 시작 프로그램에서 필요 없는 항목을 끄세요. 최근 추가된 항목은 '변경 추적'에서 끌 수 있습니다."),
        C("slow-boot", "부팅 시간이 김", "성능|부팅 시간", "chg-startup,chg-update", "slow-boot", null, null, "ms-settings:startupapps", "시작 앱 설정 열기",
            "시작 프로그램을 줄이고, '부팅을 늦춘 항목'에 나온 프로그램을 업데이트하거나 지우세요."),
        C("uptime", "오래 켜 둠·재부팅 대기", "시스템|재부팅 후 경과 시간;업데이트|재부팅 대기", "", "reboot-pending", FixKey.Restart, null, null, "",
            "작업을 저장하고 PC를 다시 시작하세요 (Zennerix는 직접 재부팅하지 않음)."),
        C("disk-health", "디스크 고장 징후", "디스크|디스크 상태 (*)", "", "disk-wear", null, "디스크", null, "",
            "즉시 중요한 자료를 백업하고 디스크 교체를 준비하세요 ('교체 요청')."),
        C("disk-errors", "디스크 읽기·쓰기 오류", "디스크|디스크 오류 기록 (30일);디스크|* 오류 기록 (30일)", "", "disk-errors", FixKey.DiskScan, null, null, "",
            "디스크 검사를 하고, 같은 오류가 계속되면 백업 후 교체를 검토하세요."),
        C("system-files", "Windows 시스템 파일 손상", "시스템|Windows 구성요소", "chg-update", "system-files", FixKey.SystemRepair, null, null, "",
            "시스템 파일 복구(DISM + SFC)를 실행하세요. 빠른 점검은 이 항목을 확인하지 않으므로 '지금 점검'으로 확인하세요."),
        C("bsod", "블루스크린 기록", "오류|블루스크린 (30일)", "chg-driver,chg-update", "bsod", FixKey.SystemRepair, null, null, "",
            "최근 바꾼 드라이버·업데이트를 되돌리고, 시스템 파일 복구와 메모리 진단을 하세요."),
        C("shutdown", "비정상 종료 기록", "오류|비정상 종료 (30일)", "", "unexpected-shutdown", null, null, null, "",
            "전원선·멀티탭·배터리를 확인하고, 과열이나 블루스크린이 함께 있는지 보세요."),
        C("stability", "시스템 오류 누적", "오류|안정성 지수;오류|시스템 오류 (7일)", "", "", null, null, null, "",
            "시작 메뉴에서 '안정성 기록 보기'를 검색해 날짜별 원인을 확인하세요."),
        C("app-crash", "프로그램 충돌·응답 없음 기록", "오류|프로그램 강제 종료 (7일);오류|프로그램 응답 없음 (7일)", "chg-program,chg-update", "app-crash", null, null, "ms-settings:appsfeatures", "설치된 앱 열기",
            "자주 꺼지는 프로그램을 업데이트하거나 '수정'·다시 설치하세요. 최근 업데이트 뒤 생겼으면 되돌려 보세요."),
        C("whea", "하드웨어 오류 (CPU·메모리·메인보드)", "하드웨어|하드웨어 오류 기록 (30일)", "", "hardware-error", null, "CPU·메인보드 (점검 후)", null, "",
            "중요한 자료를 백업하고 제조사 진단을 받으세요."),
        C("memtest", "메모리 불량 기록", "하드웨어|메모리 진단", "", "memory-test", null, "메모리(RAM)", "mdsched.exe", "메모리 진단 열기",
            "Windows 메모리 진단(재부팅)을 하고, 오류가 나오면 메모리를 교체하세요."),
        C("thermal", "과열·CPU 속도 제한", "하드웨어|과열·전원 제한 (30일);하드웨어|CPU 온도", "", "thermal", null, "냉각팬·방열 (점검 후)", null, "",
            "통풍구 먼지를 청소하고 노트북은 평평한 곳에서 정품 충전기로 쓰세요."),
        C("battery", "배터리 노후", "하드웨어|배터리", "", "battery", null, "배터리", "ms-settings:batterysaver", "배터리 설정 열기",
            "배터리 건강도가 낮으면 교체를 검토하세요. 절전 모드로 사용 시간을 늘릴 수 있습니다."),
        C("update-fail", "Windows 업데이트 실패", "업데이트|업데이트 실패 (30일)", "", "update-fail", FixKey.ResetWU, null, "ms-settings:windowsupdate", "Windows 업데이트 열기",
            "공간을 확보하고 재부팅한 뒤, 계속 실패하면 업데이트 구성요소 초기화를 하세요."),
        C("update-recent", "최근 설치된 Windows 업데이트", "", "chg-update", "", null, null, "ms-settings:windowsupdate", "업데이트 기록 열기",
            "증상이 업데이트 직후 생겼으면 '변경 추적'에서 그 업데이트를 제거할 수 있습니다 (보안이 약해지므로 신중히)."),
        C("driver-change", "최근 바뀐 드라이버", "", "chg-driver", "", null, null, "devmgmt.msc", "장치 관리자 열기",
            "증상이 드라이버를 바꾼 직후 생겼으면 이전 드라이버로 롤백하세요."),
        C("program-change", "최근 설치·업데이트한 프로그램", "", "chg-program", "", null, null, "ms-settings:appsfeatures", "설치된 앱 열기",
            "증상이 그 프로그램을 설치한 뒤 생겼으면 제거하거나 이전 버전으로 되돌려 보세요."),
        C("win-version", "지원이 끝나가는 Windows 버전", "시스템|Windows 버전", "", "", null, null, "ms-settings:windowsupdate", "Windows 업데이트 열기",
            "Windows 업데이트에서 기능 업데이트를 설치하세요."),
        C("old-driver", "오래된 드라이버", "장치|3년 이상 된 드라이버", "", "drivers", null, null, "devmgmt.msc", "장치 관리자 열기",
            "PC·장치 제조사 사이트에서 최신 드라이버를 받으세요 (출처 불명 드라이버 사이트는 쓰지 않음)."),
        C("error-device", "오류가 있는 장치", "장치|오류 장치", "chg-driver", "drivers", FixKey.DeviceRestart, null, "devmgmt.msc", "장치 관리자 열기",
            "오류 장치 다시 시작을 해 보고, 그대로면 제조사 최신 드라이버를 설치하세요."),
        C("tdr", "그래픽 드라이버 멈춤", "장치|그래픽 드라이버 멈춤 (30일)", "chg-driver", "display-tdr", null, "그래픽카드 (드라이버 확인 후)", "devmgmt.msc", "장치 관리자 열기",
            "그래픽 드라이버를 제조사 최신판으로 바꾸고, 최근 바꾼 뒤 생겼으면 롤백하세요."),
        C("nic-slow", "유선 랜 속도 저하", "장치|유선 랜 연결 속도", "", "", null, "랜선·랜 포트", "ms-settings:network-ethernet", "이더넷 설정 열기",
            "랜선을 다시 꽂고, Cat5e 이상 랜선·다른 공유기 포트로 바꿔 보세요."),
        C("internet", "인터넷 연결 실패", "네트워크|인터넷 연결", "chg-network,chg-driver", "network-down", FixKey.ResetNetwork, null, "ms-settings:network-status", "네트워크 상태 열기",
            "공유기·랜선을 먼저 확인하고, 계속되면 네트워크 초기화를 하세요."),
        C("proxy", "응답 없는 프록시 설정", "앱 설정|프록시", "chg-network", "network-down", FixKey.ProxyReset, null, "ms-settings:network-proxy", "프록시 설정 열기",
            "회사에서 정한 프록시가 아니면 끄세요."),
        C("hosts", "hosts 파일 변조", "앱 설정|hosts 파일", "chg-network", "", FixKey.HostsRestore, null, null, "",
            "모르는 항목이면 hosts 파일을 기본값으로 되돌리고 백신 검사를 하세요."),
        C("clock", "PC 시계 오차", "앱 설정|PC 시계", "", "", FixKey.TimeSync, null, "ms-settings:dateandtime", "날짜 및 시간 열기",
            "시계를 다시 맞추고 시간대를 확인하세요. 끌 때마다 틀리면 메인보드 배터리 교체가 필요합니다."),
        C("firewall", "Windows 방화벽 꺼짐", "보안|Windows 방화벽", "chg-security", "firewall-off", FixKey.FirewallOn, null, "windowsdefender://network", "방화벽 열기",
            "방화벽을 켜세요. 특정 프로그램이 막히면 그 프로그램만 허용하세요."),
        C("print-queue", "인쇄 대기열 멈춤", "앱 설정|인쇄 대기열", "", "", FixKey.PrintQueueReset, null, "ms-settings:printers", "프린터 설정 열기",
            "인쇄 대기열을 비운 뒤 다시 인쇄하세요."),
        C("printer-offline", "프린터 오프라인", "앱 설정|오프라인 프린터", "", "", null, null, "ms-settings:printers", "프린터 설정 열기",
            "프린터 전원·네트워크(와이파이)를 확인하고, IP가 바뀌었으면 프린터를 다시 추가하세요."),
        C("office", "Office 반복 충돌", "앱 설정|Office", "chg-program,chg-update", "", FixKey.OfficeRepair, null, "ms-settings:appsfeatures", "설치된 앱 열기 (Office 수정)",
            "Office 빠른 복구를 하고, 그래도 계속되면 온라인 복구를 하세요."),
        C("outlook", "Outlook 메일 파일 과다", "앱 설정|Outlook 메일 파일", "", "", null, null, null, "",
            "Outlook 파일 > 도구 > 사서함 정리 또는 오래된 항목 보관을 하세요."),
        C("browser", "브라우저 캐시·확장 과다", "앱 설정|브라우저 캐시·확장", "", "", null, null, null, "",
            "브라우저 설정에서 캐시된 이미지·파일만 지우고, 모르는 확장은 끄세요."),
        C("av-off", "백신 꺼짐·오래됨", "보안|Defender 실시간 보호;보안|백신;보안|백신 정의 업데이트;보안|마지막 빠른 검사", "chg-security", "antivirus-off", FixKey.DefenderScan, null, "windowsdefender://threat", "바이러스 및 위협 방지 열기",
            "실시간 보호를 켜고 백신 업데이트·빠른 검사를 하세요."),
        C("malware", "악성코드 의심", "보안|마지막 빠른 검사", "chg-security,chg-startup,chg-task", "malware", FixKey.DefenderScan, null, "windowsdefender://threat", "바이러스 및 위협 방지 열기",
            "Defender 빠른 검사(필요하면 전체 검사)를 하고, 모르는 시작 프로그램·예약 작업을 끄세요."),
        C("uac", "사용자 계정 컨트롤(UAC) 꺼짐", "보안|사용자 계정 컨트롤(UAC)", "chg-security", "os-security-settings", null, null, "UserAccountControlSettings.exe", "UAC 설정 열기",
            "막대를 위에서 두 번째 칸(기본값)으로 올리고 PC를 다시 시작하세요."),
        C("activation", "Windows 정품 인증 안 됨", "보안|Windows 정품 인증", "", "", null, null, "ms-settings:activation", "정품 인증 열기",
            "설정 > 시스템 > 정품 인증에서 문제 해결을 실행하세요."),
        C("service-stopped", "핵심 서비스 멈춤", "", "chg-service", "service-stopped", null, null, "services.msc", "서비스 열기",
            "멈춘 서비스를 시작하고, 시작 유형이 바뀌었으면 '변경 추적'에서 되돌리세요."),
        C("backup", "백업이 없거나 오래됨", "복구|백업;복구|파일 백업;복구|시스템 이미지", "", "recovery-ready", null, null, null, "",
            "백업 드라이브를 등록하고 '지금 백업'을 하세요."),
        C("restorepoint", "복원 지점 없음·오래됨", "복원|마지막 복원 지점", "", "", FixKey.RestorePoint, null, "SystemPropertiesProtection.exe", "시스템 보호 열기",
            "시스템 보호를 켜고 복원 지점을 만들어 두세요."),
        C("winre", "Windows 복구 환경 꺼짐", "복구|Windows 복구 환경(WinRE)", "", "", null, null, "ms-settings:recovery", "복구 설정 열기",
            "복구 환경이 꺼져 있으면 부팅 문제 때 스스로 복구할 수 없습니다. IT 담당자와 켜세요."),
        C("wifi", "와이파이 신호·설정", "", "", "", null, null, "ms-settings:network-wifi", "Wi-Fi 설정 열기", "공유기와 가까운 곳에서 시도하고, 와이파이를 껐다 켜거나 '알려진 네트워크 관리'에서 지운 뒤 다시 연결하세요."),
        C("power-settings", "전원·절전 설정", "", "", "", null, null, "ms-settings:powersleep", "전원 및 절전 열기", "전원 모드와 절전 시간을 확인하세요. 장치 관리자에서 네트워크·USB 장치의 '전원을 절약하기 위해 끌 수 있음'을 끄면 나아질 수 있습니다."),
        C("display-settings", "디스플레이 설정", "", "", "", null, null, "ms-settings:display", "디스플레이 설정 열기", "권장 해상도·배율로 바꾸고, 여러 모니터면 [감지]를 누르세요."),
        C("monitor-cable", "모니터·케이블 접촉", "", "", "", null, "모니터·케이블", null, "", "모니터 전원과 케이블(HDMI·DP)을 다시 꽂고, 다른 케이블·포트로 바꿔 보세요."),
        C("power-supply", "전원 공급 (어댑터·파워·멀티탭)", "", "", "", null, "전원 어댑터·파워 (점검 후)", null, "", "전원선·멀티탭을 바꿔 꽂고, 노트북은 정품 충전기로 충전해 보세요. 그래도 안 켜지면 서비스센터 점검이 필요합니다."),
        C("bitlocker-guide", "BitLocker 복구 키 요청", "", "", "", null, null, "https://account.microsoft.com/devices/recoverykey", "Microsoft 계정 복구 키 페이지", "메인보드·BIOS 변경 뒤 나올 수 있습니다. Microsoft 계정의 복구 키 페이지나 Zennerix '백업 > BitLocker 복구 키 보기'로 미리 적어 둔 키를 넣으세요."),
        C("net-profile", "네트워크 프로필이 '공용'", "", "", "", null, null, "ms-settings:network-status", "네트워크 상태 열기", "회사·집 네트워크면 연결 속성에서 네트워크 프로필을 '개인'으로 바꾸세요 ('공용'이면 공유·원격 접속이 막힘)."),
        C("sound", "소리 출력 장치·음소거", "", "", "", null, null, "ms-settings:sound", "소리 설정 열기", "출력 장치가 맞는지, 음소거·볼륨을 확인하고 [문제 해결]을 실행하세요."),
        C("mic", "마이크 권한·입력 장치", "", "", "", null, null, "ms-settings:privacy-microphone", "마이크 권한 열기", "마이크 접근 권한이 켜져 있는지, 소리 설정에서 입력 장치가 맞는지 확인하세요."),
        C("camera", "카메라 권한·가림막", "", "", "", null, null, "ms-settings:privacy-webcam", "카메라 권한 열기", "카메라 접근 권한과 노트북 카메라 가림막·카메라 끄기 키(F키)를 확인하세요."),
        C("bluetooth", "블루투스 연결", "", "", "", null, null, "ms-settings:bluetooth", "블루투스 설정 열기", "블루투스를 껐다 켜고, 장치를 제거한 뒤 다시 페어링하세요."),
        C("keyboard-mouse", "키보드·마우스 연결·배터리", "", "", "", null, "키보드·마우스", null, "", "다른 USB 포트에 꽂고, 무선이면 배터리·수신기를 확인하세요. 다른 PC에서도 안 되면 교체하세요."),
        C("touchpad", "터치패드 꺼짐", "", "", "", null, null, "ms-settings:devices-touchpad", "터치패드 설정 열기", "터치패드가 꺼져 있지 않은지(설정·F키) 확인하세요."),
        C("usb-guidance", "USB 포트·케이블·전원", "", "", "", null, null, "devmgmt.msc", "장치 관리자 열기", "다른 USB 포트(PC 뒷면)·다른 케이블에 꽂고, 허브를 쓰면 전원이 있는 허브로 바꿔 보세요."),
        C("vcredist", "실행 환경(Visual C++) 없음", "", "", "", null, null, "ms-settings:appsfeatures", "설치된 앱 열기", "'앱 설치 (허용 목록)'에서 Visual C++ 재배포 패키지를 설치하거나, 그 프로그램을 다시 설치하세요."),
        C("default-apps", "기본 앱 설정", "", "", "", null, null, "ms-settings:defaultapps", "기본 앱 열기", "설정 > 앱 > 기본 앱에서 파일 형식별로 열 프로그램을 고르세요."),
    }.ToDictionary(c => c.Id);

    /// <summary>증상 목록(카탈로그 순서 = 도우미 화면 순서). 새 줄 = 새 증상.</summary>
    public static readonly IReadOnlyList<Symptom> All = Table
        .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Select((line, i) =>
        {
            // A row needs at least four '|' fields. With fewer, f[3] throws while All is being
            // built, and this fails the whole class's type initialization, not just that row.
            // Fields after the fourth are ignored. The category, title and phrases therefore must
            // not contain '|'. Spaces around a '|' are not trimmed here, so the category and title
            // keep them, and a stray space would turn the category into a separate entry in
            // Categories.
            var f = line.Split('|');
            // Ids come from the row position after blank lines are removed, so blank lines never
            // use up a number. The first row becomes "s001" and the 100th becomes "s100"; from the
            // 1000th row on, the id grows to four digits. Inserting, deleting or moving a row
            // renumbers every row after it, so any id kept outside this class (for example one
            // passed to Get) will then point at a different symptom. Only the phrases go through
            // SymptomMatcher.Normalize. Cause ids are kept exactly as written, and the Causes
            // dictionary is keyed by exact id, so a cause id here must match its C(...) id
            // character for character.
            return new Symptom($"s{i + 1:D3}", f[0], f[1], Split(f[2], ',').Select(SymptomMatcher.Normalize).ToArray(), Split(f[3], ','));
        }).ToList();
}
