using System;
using System.Collections.Generic;

namespace Zennerix.Core.Planning;

// 수정 항목 사전 — 이름·위험도·설명은 전부 여기서 하나로 관리(화면·보고서·계획서). 코드에 흩뿌리지 않음.
// 설명 원칙: 그 버튼 하나가 무엇을 하고 무엇을 하지 않는지를 폴더·접두사·파일명까지 구체적으로.
// "응답이 없다"·"복구를 돕는다" 같은 모호한 말은 쓰지 않음.

public sealed record FixInfo(FixKey Key, int Order, string Title, Risk Risk,
                             string Minutes, bool Reboot, string Change);

public static class FixCatalog
{
    /// <summary>
    /// Any Risk value not listed, including Medium, reads as "중간".
    /// </summary>
    public static string Korean(this Risk r) => r switch
    { Risk.None => "없음", Risk.Low => "낮음", Risk.High => "높음", _ => "중간" };

    /// <summary>
    /// Each record repeats its dictionary key; keep the two identical when adding an entry. Order
    /// values are unique: RestorePoint is 0, numbers 8 and 9 are unused, new keys take the next
    /// number after 17, and Restart uses 99 so it stays after all of them.
    /// </summary>
    public static readonly IReadOnlyDictionary<FixKey, FixInfo> All =
        new Dictionary<FixKey, FixInfo>
        {
            [FixKey.RestorePoint] = new(FixKey.RestorePoint, 0, "복원 지점 만들기", Risk.None,
                "1~2분", false, "시스템 복원 지점 1개를 추가합니다. 시스템 보호가 꺼져 있으면 C 드라이브의 시스템 보호를 켭니다(복원 지점 저장용으로 Windows 기본값만큼 디스크 공간을 예약). 그 밖의 설정은 바꾸지 않습니다."),
            [FixKey.Cleanup] = new(FixKey.Cleanup, 1, "빠른 정리 (임시 파일·업데이트 캐시)", Risk.Low,
                "1~5분", false, "하루 지난 임시 파일과 업데이트 다운로드 캐시를 지웁니다. 개인 파일과 휴지통은 건드리지 않습니다."),
            [FixKey.DefenderScan] = new(FixKey.DefenderScan, 2, "Defender 업데이트·빠른 검사", Risk.Low,
                "5~15분", false, "백신 정의를 업데이트하고 빠른 검사를 합니다. 위협이 발견되면 Defender가 격리합니다."),
            [FixKey.DiskScan] = new(FixKey.DiskScan, 3, "디스크 온라인 검사·최적화", Risk.Low,
                "5~30분", false, "chkdsk 온라인 검사(시스템 드라이브 + 0.29.2 다른 NTFS 드라이브, 읽기만)와 SSD TRIM/HDD 조각 모음을 합니다. 재부팅 복구는 예약하지 않습니다."),
            [FixKey.FirewallOn] = new(FixKey.FirewallOn, 4, "Windows 방화벽 켜기", Risk.Low,
                "즉시", false, "꺼져 있는 방화벽을 켭니다. 일부 프로그램이 연결 허용을 다시 물을 수 있습니다."),
            [FixKey.SystemRepair] = new(FixKey.SystemRepair, 5, "시스템 파일 복구 (DISM + SFC)", Risk.Medium,
                "20~60분", true, "손상된 Windows 시스템 파일을 정품 파일로 교체합니다. 개인 파일·프로그램·설정은 유지됩니다."),
            [FixKey.ResetWU] = new(FixKey.ResetWU, 6, "Windows 업데이트 구성요소 초기화", Risk.Medium,
                "2~5분", true, "업데이트 캐시 폴더 2곳의 이름을 .bak로 바꿉니다(삭제 아님). 업데이트 기록 화면이 비고 다음 업데이트를 다시 내려받습니다."),
            [FixKey.ResetNetwork] = new(FixKey.ResetNetwork, 7, "네트워크 초기화", Risk.Medium,
                "1분", true, "DNS·Winsock·TCP/IP 설정을 초기화합니다. 고정 IP를 쓰면 자동으로 제외합니다. 실행 전 현재 설정을 저장합니다."),
            // 8, 9번은 비워 둡니다.
            // 10번부터
            [FixKey.TimeSync] = new(FixKey.TimeSync, 10, "PC 시계 다시 맞추기", Risk.Low,
                "1분", false, "Windows 시간 서비스를 켜고 시간 서버와 다시 맞춥니다 (w32tm /resync). 시간대·서버 설정은 바꾸지 않습니다."),
            [FixKey.PrintQueueReset] = new(FixKey.PrintQueueReset, 11, "인쇄 대기열 비우기", Risk.Low,
                "1분", false, "인쇄 스풀러를 멈추고 대기 중인 인쇄 문서를 지운 뒤 다시 시작합니다. 아직 인쇄되지 않은 문서는 다시 인쇄해야 합니다."),
            [FixKey.DeviceRestart] = new(FixKey.DeviceRestart, 12, "오류 장치 다시 시작", Risk.Low,
                "1분", false, "오류 코드가 있는 장치만 다시 시작합니다 (pnputil /restart-device, Windows 10 2004 이상). 드라이버는 바꾸지 않습니다. 그 장치가 잠깐 끊깁니다."),
            [FixKey.ProxyReset] = new(FixKey.ProxyReset, 13, "응답 없는 프록시 끄기", Risk.Medium,
                "즉시", false, "연결되지 않는 프록시 서버 설정을 끕니다 (사용자 프록시 '사용 안 함', 시스템 프록시 초기화). 지금 값은 변경 기록에 남깁니다. 회사에서 정한 프록시면 실행하지 마세요."),
            [FixKey.HostsRestore] = new(FixKey.HostsRestore, 14, "hosts 파일 기본값으로", Risk.Medium,
                "즉시", false, "지금 hosts 파일을 hosts.zennerix-날짜.bak로 보관하고 Windows 기본 내용으로 바꿉니다. 일부러 넣은 항목이 있으면 보관 파일에서 다시 옮기세요."),
            [FixKey.OfficeRepair] = new(FixKey.OfficeRepair, 15, "Office 빠른 복구", Risk.Medium,
                "5~15분", false, "Microsoft 365(클릭투런) Office를 '빠른 복구'합니다 (인터넷 필요 없음). 실행 중인 Office 프로그램은 닫힙니다. 문서·설정은 유지됩니다."),
            [FixKey.ServiceRepair] = new(FixKey.ServiceRepair, 16, "반복 실패 서비스 고치기", Risk.Low,
                "1~3분", false, "최근 7일 동안 3번 이상 실패한 서비스만 다룹니다. 실행 파일이 없는 서비스(지워진 프로그램이 남긴 것)는 '사용 안 함'으로 바꾸고, 멈춰 있는 자동 시작 서비스는 다시 시작합니다. 바꾸기 전 시작 유형을 변경 기록에 남깁니다. Windows 핵심 서비스는 끄지 않습니다."),
            // 드라이버는 Windows Update 공식 경로만(제조사 사이트 프로그램·BIOS 금지). 번호는 기존 마지막 다음.
            [FixKey.DriverUpdate] = new(FixKey.DriverUpdate, 17, "드라이버 업데이트 (Windows 업데이트)", Risk.Medium,
                "3~15분", false, "Windows 업데이트에 올라온 이 PC 용 드라이버(Microsoft 가 검증·서명한 것)만 내려받아 설치합니다. 제조사 사이트 프로그램은 쓰지 않습니다. 설치 전 복원 지점을 만들고, 재시작이 필요하면 알리기만 합니다 (자동으로 재시작하지 않음). 되돌리기: 장치 관리자 › 장치 › 드라이버 롤백."),
            [FixKey.Restart] = new(FixKey.Restart, 99, "재부팅", Risk.None,
                "2~5분", true, "열린 프로그램이 닫힙니다. 수정이 끝난 뒤 마지막에 한 번 더 확인합니다."),
        };
}

// 계획서 한 줄 — 번호·항목·위험도·시간·변경 내용·실패 사유
public sealed class FixPlanItem
{
    public int No { get; set; }
    /// <summary>
    /// Key ties the line back to FixCatalog.All. Title, Risk, Minutes, Reboot and Change have the
    /// same names and types as the FixInfo fields.
    /// </summary>
    public FixKey Key { get; set; }
    public string Title { get; set; } = "";
    public Risk Risk { get; set; }
    /// <summary>
    /// Minutes is display text such as "즉시" or "1~5분", not a number, so it cannot be summed or
    /// compared.
    /// </summary>
    public string Minutes { get; set; } = "";
    public bool Reboot { get; set; }
    public string Change { get; set; } = "";
    /// <summary>
    /// A new item starts as "대기". Reason holds the checks that called for the fix (what the plan
    /// shows as "이유").
    /// </summary>
    public string Status { get; set; } = "대기";
    public string Reason { get; set; } = "";
}

// 점검한 그 상태 그대로 고치는 약속 — 계획서 파일로 남김
public sealed class FixPlan
{
    public List<FixPlanItem> Items { get; set; } = new();
    public int Score { get; set; }            // 건강 점수
    /// <summary>
    /// Created and Version are plain strings, so nothing here parses or checks them as dates or
    /// version numbers.
    /// </summary>
    public string Created { get; set; } = "";
    public string Version { get; set; } = "";
}
