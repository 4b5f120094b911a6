using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Zennerix.Core.Monitoring;

/// <summary>네트워크 연결 판정 결과. null 값은 확인하지 못했다는 뜻.</summary>
public sealed record NetCheck(bool HasGateway, bool? GatewayOk, bool? DnsOk, bool? InternetOk);

/// <summary>
/// 건강 감시 설정. HealthRules가 이 값을 보고 판정한다.
/// </summary>
public sealed class HealthOptions
{
    /// <summary>이 기능이 켜져 있는지.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>반복 충돌 판정 — 이 횟수 이상이면 카드.</summary>
    public int CrashRepeat { get; set; } = 3;

    /// <summary>반복 충돌 판정 시간창(분).</summary>
    public int CrashWindowMinutes { get; set; } = 60;

    /// <summary>WHEA correctable(18 이외)이 이 횟수 이상이면 카드(치명적 18번은 1건부터 카드).</summary>
    public int WheaCorrectedLimit { get; set; } = 5;

    /// <summary>물리 디스크 온도 기준(°C). 이 이상이 2회 연속이면 카드. 양수만 본다.</summary>
    public int DiskTempLimit { get; set; } = 70;

    /// <summary>5분 틱당 실패 1이므로 3 = 약 15분.</summary>
    public int NetStreak { get; set; } = 3;

    /// <summary>
    /// 인터넷 연결 확인(TCP 443) 주소 — 쉼표로 나눈 목록, 앞에서부터 보고 처음 연결되는 곳에서 멈춘다.
    /// 설정의 배열은 기본 목록 뒤에 덧붙어 묶이므로, 목록을 글 한 줄로 받는다.
    /// </summary>
    public string ProbeAddresses { get; set; } = "1.1.1.1, 8.8.8.8";

    /// <summary>감시할 서비스 이름 목록.</summary>
    public List<string> Services { get; set; } = new()
    {
        "Spooler", "Dnscache", "Dhcp", "EventLog", "Winmgmt",
        "mpssvc", "AudioSrv", "LanmanWorkstation", "Schedule",
    };
}

/// <summary>
/// 건강 감시 상태. JSON 파일로 저장·복원한다.
/// </summary>
public sealed class HealthState
{
    /// <summary>출처별(소문자) 충돌·멈춤 기록 시각.</summary>
    public Dictionary<string, List<DateTime>> CrashTimes { get; set; } = new();

    /// <summary>항목별 최근 카드 시각 — 쿨다운 판정용.</summary>
    public Dictionary<string, DateTime> LastAlert { get; set; } = new();

    /// <summary>
    /// 마지막 확인 시각. 불러온 값이 부팅보다 오래됐으면 부팅 시각으로 끌어 올린다.
    /// </summary>
    public DateTime LastCheck { get; set; }

    /// <summary>연결 실패가 이어진 틱 수. 실패가 아닌 틱에 0으로 돌린다.</summary>
    public int NetFailStreak { get; set; }

    /// <summary>물리 디스크별 마지막 "복구할 수 없는 읽기 오류" 개수 — 늘어나면 카드(증가 알림).</summary>
    public Dictionary<string, long> DiskReadErrors { get; set; } = new();
    /// <summary>물리 디스크별 온도 기준 초과 연속 틱 수.</summary>
    public Dictionary<string, int> DiskHotStreak { get; set; } = new();

    static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>읽기·JSON 손상이면 기본값으로 폴백. null 대신 기본값을 준다.</summary>
    public static HealthState Load(string path, DateTime bootTime)
    {
        HealthState st;
        try
        {
            // Deserialize returns null when the file holds the JSON literal null, so that case
            // also falls back to a fresh state.
            st = File.Exists(path)
                ? JsonSerializer.Deserialize<HealthState>(File.ReadAllText(path), Json) ?? new HealthState()
                : new HealthState();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            st = new HealthState();
        }

        // A fresh or fallback state has LastCheck at DateTime.MinValue, so after this clamp
        // LastCheck is never earlier than bootTime.
        if (st.LastCheck < bootTime) st.LastCheck = bootTime;

        return st;
    }

    /// <summary>
    /// 상태를 JSON으로 저장. 디스크 꽉참·권한 없음은 조용히 넘긴다.
    /// </summary>
    public void Save(string path)
    {
        // Only IO and access errors are swallowed; any other exception still reaches the caller.
        try { File.WriteAllText(path, JsonSerializer.Serialize(this, Json)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
