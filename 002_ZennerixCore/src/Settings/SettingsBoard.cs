using Zennerix.Core.Backup;
using Zennerix.Core.Diagnostics;
using Zennerix.Core.Monitoring;

namespace Zennerix.Core.Settings;

public static class SettingsBoard
{
    /// <summary>
    /// These labels are the stored screen values themselves: every reader compares against them, so
    /// changing a label changes what old dictionaries parse to.
    /// </summary>
    public const string On = "켬", Off = "끔", Dry = "모의", Real = "실제";
    public static readonly string[] Bool = [On, Off];

    /// <summary>표시 순서 = 화면 순서 = 보고서 순서</summary>
    public static readonly IReadOnlyList<SettingDef> Defs =
    [
        new("af.enabled", "자동 복구", "자동 복구 사용", SettingKind.Bool, Bool, "끄면 알림만"),
        // Choice 고정 라벨이 '모의/실제' → 화면값 문자열도 동일 (이 라벨이 곧 화면 값)
        new("af.mode", "자동 복구", "실행 방식", SettingKind.Choice, [Dry, Real], "모의 = 무엇을 했을지 기록만 · 실제 = 이 PC 에서 승인해 실제로 실행"),
        new("af.service", "자동 복구", "멈춘 핵심 서비스 다시 시작", SettingKind.Bool, Bool),
        new("af.cleanup", "자동 복구", "공간 부족 시 임시 파일 정리", SettingKind.Bool, Bool),
        new("af.dns", "자동 복구", "DNS 실패 시 DNS 캐시 비우기", SettingKind.Bool, Bool),
        new("af.print", "자동 복구", "인쇄 대기열 비우기", SettingKind.Bool, Bool, "대기 중 문서 삭제됨"),
        new("af.clock", "자동 복구", "PC 시계 다시 맞추기", SettingKind.Bool, Bool),
        new("af.defender", "자동 복구", "Defender 백신 정의 업데이트", SettingKind.Bool, Bool),
        new("af.firewall", "자동 복구", "꺼진 방화벽 켜기", SettingKind.Bool, Bool, "회사 정책 PC 는 알림만"),
        new("af.maint", "유지보수 시간대", "시스템 파일 복구·업데이트 초기화 자동", SettingKind.Bool, Bool, "사용자 없음 10분 · 2번 이상 반복 · 복원 지점 먼저 · 재부팅 안 함"),
        new("af.hours", "유지보수 시간대", "시간대 (로컬 시각)", SettingKind.Hours, null, "예) 12-13,19-23 · 22-6, 칸마다 12시간 이하"),
        new("sec.emergency", "보안", "긴급 자동 차단", SettingKind.Bool, Bool, "'위험' 사건에서 격리·IP 차단·프로세스 종료를 승인 없이 (오탐이면 업무가 잠시 막힐 수 있음)"),
        new("sc.enabled", "정기 점검", "정기 점검", SettingKind.Bool, Bool, "서비스가 정한 때 점검만 함 (고치지 않음)"),
        new("sc.days", "정기 점검", "요일", SettingKind.Choice, ScanSchedule.DayChoices),
        new("sc.hour", "정기 점검", "시각 (시)", SettingKind.Choice, ScanSchedule.HourChoices, "PC 가 꺼져 있었으면 다음 정한 때"),
        new("sc.notify", "정기 점검", "끝나면 알림", SettingKind.Bool, Bool, "점수·위험·주의 건수를 화면 알림으로"),
        new("bk.auto", "백업", "자동 백업", SettingKind.Bool, Bool, "백업 드라이브를 등록한 PC 만"),
        new("bk.days", "백업", "자동 백업 간격 (일)", SettingKind.Choice, ["1", "3", "7", "14", "30"]),
        new("bk.image", "백업", "자동 시스템 이미지", SettingKind.Bool, Bool),
        new("bk.imageDays", "백업", "시스템 이미지 간격 (일)", SettingKind.Choice, ["7", "14", "28", "56"]),
    ];

    /// <summary>묶음</summary>
    public static readonly string[] Presets = ["권장", "조심", "수동만"];

    /// <summary>
    /// Throws if the id is not in Defs; use it only with ids known to exist.
    /// </summary>
    public static SettingDef Def(string id) => Defs.First(d => d.Id == id);

    /// <summary>
    /// An unknown preset name gives an empty string, not null.
    /// </summary>
    public static string? PresetNote(string name) => name switch
    {
        "권장" => "자동 복구 7가지를 실제로 · 유지보수 시간대 끔 · 긴급 자동 차단 끔 · 자동 백업 켬(7일)",
        "조심" => "자동 복구 7가지를 모의(기록만)로 · 유지보수 끔 · 긴급 자동 차단 끔 · 자동 백업 켬(7일)",
        "수동만" => "자동 복구·유지보수·긴급 자동 차단 모두 끔 (모든 조치는 승인 뒤에만) · 백업 설정은 그대로",
        _ => "",
    };

    static string B(bool v) => v ? On : Off;

    public static Dictionary<string, string> From(AutoFixConfig a, bool emergency, BackupConfig b, ScanSchedule sc)
    {
        // When sc is null, the sc.* keys are left out, so a later ToScan keeps every current
        // schedule value.
        var r = From(a, emergency, b);
        if (sc != null)
        {
            r["sc.enabled"] = B(sc.Enabled);
            r["sc.days"] = sc.Days;
            // The hour is written with two digits, so 7 becomes "07"; ToScan parses it back to 7.
            r["sc.hour"] = sc.Hour.ToString("00", System.Globalization.CultureInfo.InvariantCulture);
            r["sc.notify"] = B(sc.Notify);
        }
        return r;
    }

    /// <summary>점검 설정을 화면 값에서 되돌림 — ToAutoFix 와 같은 모양. 알 수 없는 값은 받지 않는다(Validate 가 이미 막는다)</summary>
    public static ScanSchedule ToScan(IReadOnlyDictionary<string, string> v, ScanSchedule cur) =>
        new()
        {
            Enabled = v.TryGetValue("sc.enabled", out var e) ? e == On : cur.Enabled,
            Days = v.TryGetValue("sc.days", out var d) ? d : cur.Days,
            Hour = v.TryGetValue("sc.hour", out var h) && int.TryParse(h, out var hh) ? hh : cur.Hour,
            Minute = cur.Minute,                     // 분 고치는 자리는 아직 없음
            Notify = v.TryGetValue("sc.notify", out var n) ? n == On : cur.Notify,
        };

    /// <summary>
    /// When b is null, the bk.* keys are absent, and ApplyPreset then leaves backup alone.
    /// </summary>
    public static Dictionary<string, string> From(AutoFixConfig a, bool emergency, BackupConfig b)
    {
        var r = new Dictionary<string, string>
        {
            ["af.enabled"] = B(a.Enabled),
            ["af.mode"] = a.DryRun ? Dry : Real,
            ["af.service"] = B(a.RestartServices),
            ["af.cleanup"] = B(a.CleanupLowDisk),
            ["af.dns"] = B(a.FlushDnsOnFailure),
            ["af.print"] = B(a.ResetPrintQueue),
            ["af.clock"] = B(a.SyncClock),
            ["af.defender"] = B(a.UpdateDefenderSignature),
            ["af.firewall"] = B(a.TurnOnFirewall),
            ["af.maint"] = B(a.MaintenanceRepair),
            ["af.hours"] = a.MaintenanceHours,
            ["sec.emergency"] = B(emergency),
        };
        if (b != null)
        {
            r["bk.auto"] = B(b.Auto);
            // Invariant culture keeps these plain digits, so ToBackup's int.TryParse reads them
            // back.
            r["bk.days"] = b.IntervalDays.ToString(System.Globalization.CultureInfo.InvariantCulture);
            r["bk.image"] = B(b.AutoImage);
            r["bk.imageDays"] = b.ImageIntervalDays.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        return r;
    }

    /// <summary>현재 설정 위에 화면 값만 덮어씀 → 새 AutoFixConfig. 알 수 없는 값은 받지 않음(검증은 호출 측에서 먼저)</summary>
    public static AutoFixConfig ToAutoFix(IReadOnlyDictionary<string, string> v, AutoFixConfig cur)
    {
        // A missing key keeps the current value. Any present value other than On counts as off.
        bool G(string k, bool keep) => v.TryGetValue(k, out var x) ? x == On : keep;
        return new AutoFixConfig
        {
            Enabled = G("af.enabled", cur.Enabled),
            DryRun = v.TryGetValue("af.mode", out var m) ? m != Real : cur.DryRun,
            RestartServices = G("af.service", cur.RestartServices),
            CleanupLowDisk = G("af.cleanup", cur.CleanupLowDisk),
            FlushDnsOnFailure = G("af.dns", cur.FlushDnsOnFailure),
            ResetPrintQueue = G("af.print", cur.ResetPrintQueue),
            SyncClock = G("af.clock", cur.SyncClock),
            UpdateDefenderSignature = G("af.defender", cur.UpdateDefenderSignature),
            TurnOnFirewall = G("af.firewall", cur.TurnOnFirewall),
            MaintenanceRepair = G("af.maint", cur.MaintenanceRepair),
            MaintenanceHours = v.TryGetValue("af.hours", out var h) ? h : cur.MaintenanceHours,
            LocalApproved = cur.LocalApproved,       // 검토 완료 표시는 여기서 건드리지 않는다
        };
    }

    /// <summary>자동 백업 항목만 백업 설정으로</summary>
    public static void ToBackup(IReadOnlyDictionary<string, string> v, BackupConfig b)
    {
        // This updates b in place, unlike ToAutoFix, which builds a new object. Day values that
        // don't parse leave the old interval as it is.
        if (v.TryGetValue("bk.auto", out var a)) b.Auto = a == On;
        if (v.TryGetValue("bk.days", out var d) && int.TryParse(d, out var dd)) b.IntervalDays = dd;
        if (v.TryGetValue("bk.image", out var im)) b.AutoImage = im == On;
        if (v.TryGetValue("bk.imageDays", out var id) && int.TryParse(id, out var idd)) b.ImageIntervalDays = idd;
    }

    /// <summary>알 수 없는 id·고를 수 없는 값·잘못된 시간대면 사유</summary>
    public static string? Validate(IReadOnlyDictionary<string, string> v)
    {
        // Only the first problem is returned. An empty dictionary passes.
        foreach (var (k, val) in v)
        {
            var d = Defs.FirstOrDefault(x => x.Id == k);
            if (d == null) return "알 수 없는 설정: " + k;
            if (d.Kind == SettingKind.Hours)
            {
                // Hours values are checked only by whether Normalize accepts them.
                if (MaintenanceRules.Normalize(val) == null) return d.Title + ": 형식이 맞지 않음 (" + val + ")";
            }
            else if (d.Choices != null && !d.Choices.Contains(val)) return d.Title + ": '" + val + "' 는 고를 수 없는 값";
        }
        return null;
    }

    /// <summary>바뀐 줄만, '그룹 · 이름 : 이전 → 이후' (이벤트 로그·서버 커밋 메시지로 씀)</summary>
    public static List<string> Diff(IReadOnlyDictionary<string, string> before, IReadOnlyDictionary<string, string> after) =>
        Defs.Where(d => after.TryGetValue(d.Id, out var av) && (!before.TryGetValue(d.Id, out var bv) || bv != av))
            .Select(d => $"{d.Group} · {d.Title}: {(before.TryGetValue(d.Id, out var x) ? x : "-")} → {after[d.Id]}")
            .ToList();

    /// <summary>묶음 '받기' — 현재 값을 묶음 값으로 바꾼 새 딕셔너리(저장은 호출 측이)</summary>
    public static Dictionary<string, string> ApplyPreset(string name, IReadOnlyDictionary<string, string> cur)
    {
        // This works on a copy, so the caller's dictionary stays unchanged.
        var r = cur.ToDictionary(kv => kv.Key, kv => kv.Value);
        // These are the seven repair toggles that the preset notes count as "7가지".
        var all = new[] { "af.service", "af.cleanup", "af.dns", "af.print", "af.clock", "af.defender", "af.firewall" };
        switch (name)
        {
            case "권장":
            case "조심":
                r["af.enabled"] = On;
                r["af.mode"] = name == "권장" ? Real : Dry;
                foreach (var k in all) r[k] = On;
                r["af.maint"] = Off;
                r["sec.emergency"] = Off;
                // Backup is set only when cur already has backup keys, so a PC with no backup
                // config gets none added.
                if (cur.ContainsKey("bk.auto")) { r["bk.auto"] = On; r["bk.days"] = "7"; }
                break;
            // Mode, the single toggles, hours and backup stay as they were; only the three master
            // switches are turned off.
            case "수동만":
                r["af.enabled"] = Off;
                r["af.maint"] = Off;
                r["sec.emergency"] = Off;
                break;
            default:
                throw new ArgumentException("알 수 없는 묶음: " + name);
        }
        return r;
    }
}
