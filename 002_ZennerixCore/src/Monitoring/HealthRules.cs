using System;
using System.Collections.Generic;
using System.Linq;
using Zennerix.Core.Diagnostics;

namespace Zennerix.Core.Monitoring;

/// <summary>
/// 건강 감시의 판정. 신호·상태·설정·현재 시각을 받아 감지 카드 목록과 24시간
/// 요약을 돌려준다.
/// </summary>
public static class HealthRules
{
    /// <summary>
    /// 카드 목록을 만들고 상태(카드 시각·연속 실패·추이)를 갱신한다 — 저장은
    /// 호출자의 몫이다.
    /// </summary>
    public static List<MonitorAlert> Evaluate(HealthState st, HealthSignals s, HealthOptions o, DateTime now)
    {
        var alerts = new List<MonitorAlert>();

        // ---- 짧은 창 안의 반복 충돌·멈춤 ----
        // 충돌·멈춤을 하나의 추이로 묶어 출처명(소문자) 단위로 센다.
        foreach (var (proc, verb) in s.AppCrashes.Select(n => (proc: n, verb: "충돌"))
                     .Concat(s.AppHangs.Select(n => (proc: n, verb: "멈춤"))))
        {
            if (string.IsNullOrWhiteSpace(proc)) continue;
            // Lowercasing merges names that differ only in case into one history and one cooldown
            // key.
            var key = proc.ToLowerInvariant();
            if (!st.CrashTimes.TryGetValue(key, out var times))
                st.CrashTimes[key] = times = new List<DateTime>();
            times.Add(now);
        }

        // 창 밖으로 밀린 항목은 지운다.
        foreach (var k in st.CrashTimes.Keys.ToList())
        {
            // 창 경계의 항목은 살린다(닫힌 경계).
            var kept = st.CrashTimes[k].Where(t => (now - t).TotalMinutes <= o.CrashWindowMinutes).ToList();
            if (kept.Count == 0) st.CrashTimes.Remove(k);
            else
            {
                st.CrashTimes[k] = kept;
                // This tick's entries were added before pruning, so they count toward the total.
                // Crashes and hangs share one key, so 2 crashes plus 1 hang within 60 minutes
                // reaches the default 3.
                if (kept.Count >= o.CrashRepeat)
                    Emit("APP:" + k, 24, "APPCRASH", "경고",
                        "프로그램 반복 충돌",
                        $"'{k}'이(가) 최근 {o.CrashWindowMinutes}분 동안 {kept.Count}회 충돌하거나 멈췄습니다. 프로그램 업데이트(앱 업데이트) 또는 재설치를 권합니다.");
            }
        }

        // ---- WHEA: 치명적(18)은 1건부터, 정정 가능(18 이외)은 임계 이상 ----
        int fatal = s.WheaIds.Count(id => id == 18);
        int correctable = s.WheaIds.Count(id => id != 18);
        // Any event 18 takes precedence, so the correctable card is skipped that tick even when
        // the limit is met. The two cards use separate keys and cooldowns.
        if (fatal > 0)
        {
            Emit("WHEA18", 1, "WHEA", "긴급",
                "치명적 하드웨어 오류",
                $"하드웨어 오류(WHEA 18)가 {fatal}건 기록됐습니다. CPU·메모리·메인보드 문제일 수 있습니다. 중요한 자료를 백업하고 제조사 진단을 받으세요.");
        }
        else if (correctable >= o.WheaCorrectedLimit)
        {
            Emit("WHEA", 24, "WHEA", "경고",
                "하드웨어 오류 반복",
                $"Windows가 스스로 바로잡은 하드웨어 오류가 짧은 시간에 {correctable}건 기록됐습니다 (WHEA {string.Join("·", s.WheaIds.Distinct().OrderBy(x => x))}). 드라이버·BIOS 업데이트를 확인하세요. 계속 늘면 점검이 필요합니다.");
        }

        // ---- 비정상 종료(Kernel-Power 41) ----
        if (s.UnexpectedShutdowns > 0)
            Emit("KP41", 1, "SHUTDOWN", "경고",
                "비정상 종료",
                "Windows가 정상 종료되지 않고 다시 시작된 기록이 있습니다 (전원 끊김·강제 종료·멈춤). 반복되면 전원·과열·하드웨어를 확인하세요.");

        // ---- 업데이트 설치 실패(같은 KB는 24시간 동안 카드 1개) ----
        foreach (var kb in s.UpdateFailures.Distinct())
            Emit("WU:" + kb, 24, "UPDATEFAIL", "경고",
                "업데이트 설치 실패",
                "Windows 업데이트 '" + kb + "' 설치에 실패했습니다. 계속 실패하면 '업데이트 구성요소 초기화' 수정을 실행하세요.");

        // ---- 자동으로 실행돼야 하는 핵심 서비스가 멈춤(명령이 아닌 안내) ----
        foreach (var name in s.StoppedServices)
            Emit("SVC:" + name, 6, "SERVICE", "경고",
                "핵심 서비스 멈춤",
                "자동으로 실행돼야 하는 Windows 서비스 '" + name + "'이(가) 멈춰 있습니다. 관련 기능(인쇄·네트워크·소리 등)이 동작하지 않을 수 있습니다.");

        // ---- 물리 디스크: 건강 상태 이상·수명 소모·읽기 오류 증가·온도 ----
        if (s.Disks is not null)
            foreach (var d in s.Disks)
            {
                // The comparison is exact and case-sensitive, so other spellings of these states
                // produce no card.
                if (d.Health is "Warning" or "Unhealthy")
                    Emit("DISKHEALTH:" + d.Name, 24, "DISKHEALTH", "긴급",
                        "디스크 상태 이상",
                        $"디스크 '{d.Name}' 상태가 '{d.Health}'입니다. 즉시 중요한 자료를 백업하고 교체를 준비하세요.");

                if (d.WearPercent is { } wear && wear >= 80)
                    Emit("DISKWEAR:" + d.Name, 168, "DISKWEAR", "경고",
                        "디스크 수명 소모",
                        $"디스크 '{d.Name}'의 수명 소모가 {wear}%입니다 (기준 80%). 백업을 확인하고 교체 시기를 검토하세요.");

                if (d.ReadErrorsUncorrected is { } rerr)
                {
                    // The first reading for a disk only records a baseline and emits nothing. A
                    // lower count replaces the baseline without a card.
                    if (st.DiskReadErrors.TryGetValue(d.Name, out var prev) && rerr > prev)
                        Emit("DISKREAD:" + d.Name, 24, "DISKREAD", "긴급",
                            "디스크 읽기 오류 증가",
                            $"디스크 '{d.Name}'의 복구할 수 없는 읽기 오류가 {prev} → {rerr}건으로 늘었습니다. 중요한 자료를 바로 백업하세요.");
                    st.DiskReadErrors[d.Name] = rerr;
                }

                if (d.TemperatureC is { } temp and > 0)
                {
                    // A reading below the limit resets the streak. Missing or non-positive
                    // readings leave it untouched. With limit 70, readings of 72 and then 75 give
                    // streaks 1 and 2, so the card comes on the second tick.
                    var hot = temp >= o.DiskTempLimit ? st.DiskHotStreak.GetValueOrDefault(d.Name) + 1 : 0;
                    st.DiskHotStreak[d.Name] = hot;
                    if (hot >= 2)
                        Emit("DISKTEMP:" + d.Name, 6, "DISKTEMP", "경고",
                            "디스크 과열",
                            $"디스크 '{d.Name}' 온도가 {temp}°C로 기준({o.DiskTempLimit}°C) 이상이 계속됩니다. 통풍구·팬을 확인하세요.");
                }
            }

        // ---- 네트워크: 5분 틱당 연속 실패가 NetStreak회 이상 ----
        if (s.Net is { } net)
        {
            // Only a known internet failure behind a present gateway counts. No gateway or an
            // unknown result resets to 0. When s.Net is null the streak is kept as it was.
            st.NetFailStreak = net.HasGateway && net.InternetOk == false ? st.NetFailStreak + 1 : 0;
            if (st.NetFailStreak >= o.NetStreak)
            {
                var where = net.GatewayOk == false ? "공유기(게이트웨이)까지도 연결되지 않습니다. 공유기·케이블·Wi-Fi를 확인하세요."
                          : net.DnsOk == false ? "공유기는 연결되지만 인터넷 주소(DNS)를 찾지 못합니다. DNS 캐시 비우기나 네트워크 초기화가 도움이 될 수 있습니다."
                          : "공유기는 연결되지만 인터넷으로 나가지 못합니다. 공유기·인터넷 회선을 확인하세요.";
                // The one-hour cooldown repeats the card hourly while the outage lasts. The shown
                // minutes are streak × 5, so a streak of 3 reads 15.
                Emit("NET", 1, "NETWORK", "경고", "인터넷 연결 끊김",
                    $"인터넷 연결이 {st.NetFailStreak * 5}분 이상 실패하고 있습니다. {where}");
            }
        }

        st.LastCheck = now;
        return alerts;

        // 항목별 쿨다운 — 키마다 마지막 카드 이후 hours 시간이 지나야 다시 낸다.
        void Emit(string key, double hours, string type, string sev, string title, string text)
        {
            // The stamp moves only when a card is actually added, so suppressed repeats never
            // extend the cooldown. With hours 24 and a card at 10:00, the next card can come at
            // 10:00 the next day.
            if (st.LastAlert.TryGetValue(key, out var last) && (now - last).TotalHours < hours) return;
            st.LastAlert[key] = now;
            alerts.Add(new MonitorAlert(type, title, text, sev));
        }
    }

    /// <summary>
    /// 24시간 점검 요약 행.
    ///
    /// stoppedNow는 이 스캔 시점의 실제 상태.
    /// </summary>
    public static List<string> Summary(HealthSignals week, IReadOnlyList<string> stoppedNow, IReadOnlyList<PhysicalDiskInfo> disks, NetCheck net)
    {
        // null means the check could not be made and is shown as such, not as a failure.
        string Ok(bool? f) => f == true ? "정상" : f == false ? "실패" : "확인 못함";

        // 읽지 못한 기록은 0건이 아니라 '읽지 못함'으로 보인다.
        var rows = week.Unread.Contains(HealthSignals.Events)
            ? new List<string> { "  프로그램 충돌·멈춤·하드웨어 오류·비정상 종료·업데이트 실패: 읽지 못함 (이벤트 기록)" }
            : new List<string>
        {
            // 충돌·멈춤은 출처 상위 5개, WHEA는 치명적 18번 건수를 덧붙인다.
            $"  프로그램 충돌: {week.AppCrashes.Count}건" + (week.AppCrashes.Count > 0 ? " — " + Units.TopCounts(week.AppCrashes, 5) : ""),
            $"  프로그램 멈춤(응답 없음): {week.AppHangs.Count}건" + (week.AppHangs.Count > 0 ? " — " + Units.TopCounts(week.AppHangs, 5) : ""),
            $"  하드웨어 오류(WHEA): {week.WheaIds.Count}건" + (week.WheaIds.Count > 0 ? $" (치명적 18번 {week.WheaIds.Count(x => x == 18)}건)" : ""),
            $"  비정상 종료: {week.UnexpectedShutdowns}회",
            $"  업데이트 설치 실패: {week.UpdateFailures.Count}건" + (week.UpdateFailures.Count > 0 ? " — " + string.Join(", ", week.UpdateFailures.Distinct().Take(3)) : ""),
        };
        rows.Add($"  지금 멈춰 있는 핵심 서비스: " + (week.Unread.Contains(HealthSignals.Services) ? "읽지 못함"
            : stoppedNow.Count == 0 ? "없음" : string.Join(", ", stoppedNow)));

        if (disks is not null)
            foreach (var d in disks)
                rows.Add($"  디스크 {d.Name}: 상태 {d.Health}"
                       + (d.WearPercent is { } w ? $", 수명 소모 {w}%" : "")
                       + (d.TemperatureC is { } t and > 0 ? $", 온도 {t}°C" : "")
                       + (d.ReadErrorsUncorrected is { } r ? $", 복구불가 읽기오류 {r}" : ""));

        if (net is not null)
            rows.Add("  연결: " + (!net.HasGateway
                ? "네트워크 연결 없음"
                : $"공유기 {Ok(net.GatewayOk)} · DNS {Ok(net.DnsOk)} · 인터넷 {Ok(net.InternetOk)}"));

        return rows;
    }
}
