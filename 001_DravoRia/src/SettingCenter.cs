using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using DravoRia.Platform;
using Zennerix.Core.Changes;
using Zennerix.Core.Diagnostics;
using Zennerix.Core.Safety;
using EnumerationOptions = System.IO.EnumerationOptions;

namespace DravoRia;

/// <summary>
/// 장애 조치 설정 도우미 — 예방·복원·부하. 바꾸기 전에 먼저 보여주고 승인을 받아 바꾸며,
/// 바꾼 것은 기록해 두어 되돌릴 수 있습니다.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed partial class SettingCenter
{
    static readonly TimeSpan Short = TimeSpan.FromMinutes(2);

    /// <summary>현재 ASR 규칙 상태 (규칙 없는 PC는 UAC 등으로 조회가 막힐 수 있어 조용히 실패 → 전부 "사용 안 함").</summary>
    public static Dictionary<string, int> AsrModes()
    {
        try
        {
            // Only the first MSFT_MpPreference instance is read, because the method returns from
            // inside the loop.
            using var q = new ManagementObjectSearcher(MpNs,
                "SELECT AttackSurfaceReductionRules_Ids, AttackSurfaceReductionRules_Actions FROM MSFT_MpPreference");
            foreach (ManagementObject mo in q.Get())
            {
                using (mo)
                {
                    // Ids and Actions are parallel arrays. A missing property becomes an empty
                    // array, so the result is an empty map rather than an error.
                    var ids = mo["AttackSurfaceReductionRules_Ids"] as string[] ?? Array.Empty<string>();
                    var actions = mo["AttackSurfaceReductionRules_Actions"] as byte[] ?? Array.Empty<byte>();
                    // Keys are trimmed and lower-cased, and the comparer also ignores case, so
                    // rule ids from AsrHelper.Rules match in either case.
                    var dict = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    // Pairs are taken only up to the shorter array, so an id with no matching
                    // action is dropped.
                    for (var i = 0; i < ids.Length && i < actions.Length; i++)
                        dict[ids[i].Trim().ToLowerInvariant()] = actions[i];
                    return dict;
                }
            }
        }
        catch (Exception e) when (e is ManagementException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException
                                   or NotImplementedException) { }
        // Null means the query failed or returned no instance. Callers turn it into an empty map,
        // so every rule then shows no mode.
        return null;
    }

    const string MpNs = "root\\Microsoft\\Windows\\Defender";
    const string AsrPolicyKey = "SOFTWARE\\Policies\\Microsoft\\Windows Defender\\Windows Defender Exploit Guard\\ASR\\Rules";

    /// <summary>ASR 가 그룹 정책(Intune 포함)으로 이미 관리되는가 — 로컬 값과 정책이 충돌하니 건드리지 않는다.</summary>
    public static bool AsrPolicyManaged()
    {
        // A registry read failure returns false, so an unreadable policy key counts as not
        // managed.
        try
        {
            using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(AsrPolicyKey);
            // Any value under the policy key counts as managed, even a single rule. A missing or
            // empty key does not.
            return k is not null && k.ValueCount > 0;
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        { return false; }
    }

    /// <summary>규칙을 바꿀 수 있는가 — Defender 가 지금 진짜 백신일 때만.</summary>
    public static bool DefenderIsActiveAv()
        => AiSecurityCollector.OtherActiveAv() is null && AiSecurityCollector.DefenderStatus() is { Running: true };

    /// <summary>최근 N일 Windows Defender 규칙 이벤트(1121 차단·1122 감사)를 규칙 ID별로 모은다.
    /// 규칙별 최근 경로를 UI에 붙인다 — "무엇이 막혔는지 눈에 보여야" 차단으로 올릴 수 있다.</summary>
    public static Dictionary<string, (int Audit, int Block, string RecentPath)> AsrHits(int days)
    {
        // 이벤트 로그 형식이 없는 곳(Mono)에서는 읽는 메서드를 부르는 순간 TypeLoadException — 기록 없음으로 본다.
        try { return ReadAsrHits(days); } catch (TypeLoadException) { return new(StringComparer.OrdinalIgnoreCase); }
    }

    static Dictionary<string, (int Audit, int Block, string RecentPath)> ReadAsrHits(int days)
    {
        var hits = new Dictionary<string, (int Audit, int Block, string RecentPath)>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Worked example: days = 30 gives 2,592,000,000 ms, which is above int.MaxValue, hence
            // long. The XPath timediff filter compares in milliseconds.
            var ms = (long)TimeSpan.FromDays(days).TotalMilliseconds;
            using var r = new EventLogReader(new EventLogQuery(
                "Microsoft-Windows-Windows Defender/Operational", PathType.LogName,
                $"*[System[(EventID=1121 or EventID=1122) and TimeCreated[timediff(@SystemTime) <= {ms}]]]")
            { ReverseDirection = true });
            // At most the 5000 newest events are read, to bound the time on a busy log. Older hits
            // beyond that are not counted.
            for (var n = 0; n < 5000; n++)
            {
                using var e = r.ReadEvent();
                if (e is null) break;
                // Events without a rule ID cannot be attributed to a rule and are skipped.
                var id = (EventData(e, "ID") ?? "").Trim().ToLowerInvariant();
                if (id.Length == 0) continue;
                var h = hits.TryGetValue(id, out var cur) ? cur : (0, 0, "");
                // 최신이 먼저(ReverseDirection) — 첫 경로 = 가장 최근 경로
                var path = h.Item3.Length > 0 ? h.Item3 : Path.GetFileName(EventData(e, "Path") ?? "");
                // 1122 counts as audit. Anything else, which the query limits to 1121, counts as
                // block.
                hits[id] = e.Id == 1122 ? (h.Item1 + 1, h.Item2, path) : (h.Item1, h.Item2 + 1, path);
            }
        }
        catch (EventLogException) { }
        catch (UnauthorizedAccessException) { }
        // A missing or unreadable log yields an empty map, so every rule shows zero hits.
        return hits;
    }

    /// <summary>이벤트 XML 에서 EventData 특정 Name 의 값.</summary>
    static string? EventData(EventRecord e, string name)
    {
        try
        {
            // The whole event XML is parsed on every call, and AsrHits calls this twice per event.
            var doc = XDocument.Parse(e.ToXml());
            XNamespace ns = "http://schemas.microsoft.com/win/2004/08/events/event";
            // Takes the first Data element whose Name matches exactly (case-sensitive). Returns
            // null when there is none.
            return doc.Descendants(ns + "Data").FirstOrDefault(d => (string?)d.Attribute("Name") == name)?.Value;
        }
        catch (System.Xml.XmlException) { return null; }
    }

    readonly AgentPaths _paths;
    readonly IClock _clock;
    readonly bool _dryRun;
    readonly Action<string> _w;

    /// <summary>
    /// dryRun goes to ChangeExecutor and also stops Record and the state-file saves in this class.
    /// </summary>
    public SettingCenter(AgentPaths paths, IClock clock, bool dryRun, Action<string> echo)
    { _paths = paths; _clock = clock; _dryRun = dryRun; _w = echo; }

    public string StateFile => Path.Combine(_paths.LogDir, "설정도우미.json");

    /// <summary>
    /// A fresh executor and CSV change log is built for every change. Each RunAsync writes its line
    /// to ChangeLogFile.
    /// </summary>
    ChangeExecutor Exec() => new(new CsvChangeLog(_paths.ChangeLogFile, _clock), _dryRun, _w);

    /// <summary>ASR 규칙 상태 — 창의 행 순서와 1:1 (번호 선택에 쓴다).</summary>
    public List<AsrStatus> AsrList()
    {
        // If the mode read failed, every rule gets a null mode instead of the list failing.
        var modes = AsrModes() ?? new Dictionary<string, int>();
        var hits = AsrHits(30);
        // The order follows AsrHelper.Rules, so the 1-based number AsrPrint shows maps back to
        // this list by index.
        return AsrHelper.Rules.Select(r =>
        {
            var (audit, block, path) = hits.TryGetValue(r.Id, out var h) ? h : (0, 0, "");
            return new AsrStatus(r, modes.TryGetValue(r.Id, out var m) ? AsrHelper.ToMode(m) : null, audit, block, path);
        }).ToList();
    }

    /// <summary>이 규칙을 '기록만'으로 켠 뒤 며칠 지났는가 (기록 없으면 0) — 검토 근거 표시용.</summary>
    public int AsrAuditDays(string id)
    {
        // This relies on the recorded title containing "기록만". That title is built from ModeText in
        // AsrApplyAsync, so changing that text breaks this lookup.
        var set = Load().Active.Where(x => x.Kind == "asr" && string.Equals(x.Target, id, StringComparison.OrdinalIgnoreCase)
                                           && x.Title.Contains("기록만", StringComparison.Ordinal))
            .OrderByDescending(x => x.WhenUtc).FirstOrDefault();
        // Whole days are truncated, so 2.9 days gives 2. Math.Max keeps a clock that is earlier
        // than the record from giving a negative count.
        return set is null ? 0 : Math.Max(0, (int)(_clock.Now.ToUniversalTime() - set.WhenUtc).TotalDays);
    }

    public void AsrPrint()
    {
        // These are warnings only. The listing is still printed in both cases.
        if (!DefenderIsActiveAv())
            _w("※ Microsoft Defender 가 지금 백신이 아닙니다 (다른 백신 사용 중이거나 꺼짐) — ASR 규칙은 Defender 가 켜져 있을 때만 동작합니다.");
        if (AsrPolicyManaged())
            _w("※ 회사 정책(그룹 정책·Intune)으로 ASR 이 관리되고 있습니다 — 여기서 바꾸지 않습니다.");
        var statuses = AsrList();
        _w("공격 표면 축소(ASR) 규칙 — 번호 · 지금 · 30일 기록/차단 · 추천");
        for (var i = 0; i < statuses.Count; i++)
        {
            var s = statuses[i];
            // AsrAuditDays reloads the state file for every row.
            var days = AsrAuditDays(s.Rule.Id);
            _w($"  {i + 1,2}. [{AsrHelper.ModeText(s.Mode)}] {s.Rule.Name}{(s.Rule.Standard ? " (표준)" : "")} — 기록 {s.AuditHits} · 차단 {s.BlockHits} → {AsrHelper.AdviceText(AsrHelper.Advise(s, days), s, days)}");
        }
        _w("바꾸기: helper asr apply 추천 --approve 이름  (표준 3개·조용한 규칙은 차단, 나머지는 기록만부터)");
    }

    /// <summary>번호로 바꾸기: (규칙, 목표 모드) 목록 — 같은 값이면 건너뜀.</summary>
    public async Task<int> AsrApplyAsync(IReadOnlyList<(AsrRule Rule, AsrMode Mode)> picks, string by, CancellationToken ct)
    {
        // The same guards as AsrRecommendedAsync are repeated here because picks can also come
        // straight from number selection.
        if (!DefenderIsActiveAv())
        { _w("Microsoft Defender 가 지금 백신이 아니라 ASR 규칙을 바꾸지 않습니다 (다른 백신이 보호 중이면 그 백신의 보호 기능을 쓰세요)."); return 0; }
        if (AsrPolicyManaged())
        { _w("회사 정책으로 ASR 이 관리되고 있어 바꾸지 않습니다 (IT 담당자에게 문의)."); return 0; }
        // Current modes are read once before the loop. A rule that appears twice in picks is
        // compared against the initial value both times.
        var current = AsrModes() ?? new Dictionary<string, int>();
        var n = 0;
        foreach (var (rule, mode) in picks)
        {
            // A null prev means Defender had no entry for the rule. PrevText stores that so the
            // revert removes the entry instead of setting a mode.
            var prev = current.TryGetValue(rule.Id, out var c) ? AsrHelper.ToMode(c) : null;
            if (prev == mode) { _w("  " + rule.Name + ": 이미 " + AsrHelper.ModeText(mode)); continue; }
            // The change is recorded and counted only when the executor reports success and this
            // is not a dry run, so a dry run returns 0.
            if (await Exec().RunAsync($"ASR 규칙 {rule.Name} ({rule.Id}): {AsrHelper.ModeText(prev)} → {AsrHelper.ModeText(mode)} · 승인 {by}",
                ct => { SetAsr(rule.Id, mode); return Task.CompletedTask; }, ct).ConfigureAwait(false) && !_dryRun)
            {
                Record("asr", rule.Id, AsrHelper.PrevText(rule.Id, prev), $"ASR {rule.Name} → {AsrHelper.ModeText(mode)}", by);
                _w($"  {rule.Name}: {AsrHelper.ModeText(prev)} → {AsrHelper.ModeText(mode)}");
                n++;
            }
        }
        if (n > 0) _w($"{n}개 규칙을 바꿨습니다. '기록만' 규칙은 며칠 지켜본 뒤 [공격 차단 규칙]에서 걸린 것이 없으면 차단으로 바꾸세요. 되돌리기: [장애조치 설정 도우미 되돌리기].");
        return n;
    }

    /// <summary>Defender 규칙 설정 — MSFT_MpPreference.Add (Add-MpPreference 와 동일 WMI 경로).</summary>
    static void SetAsr(string id, AsrMode mode)
    {
        using var cls = new ManagementClass(MpNs, "MSFT_MpPreference", null);
        using var input = cls.GetMethodParameters("Add");
        // Single-element arrays, so only this rule's id and action are sent.
        input["AttackSurfaceReductionRules_Ids"] = new[] { id };
        // The enum is cast straight to a byte, so AsrMode values must equal Defender's action
        // codes.
        input["AttackSurfaceReductionRules_Actions"] = new byte[] { (byte)mode };
        using var r = cls.InvokeMethod("Add", input, null);
        // A nonzero ReturnValue is thrown so the executor reports failure. A missing or non-uint
        // ReturnValue passes as success.
        if (r?["ReturnValue"] is uint code && code != 0) throw new InvalidOperationException("Defender 설정 실패 (코드 " + code + ")");
    }

    static void RemoveAsr(string id)
    {
        // Used on revert when the rule had no entry before it was changed.
        using var cls = new ManagementClass(MpNs, "MSFT_MpPreference", null);
        using var input = cls.GetMethodParameters("Remove");
        input["AttackSurfaceReductionRules_Ids"] = new[] { id };
        using var r = cls.InvokeMethod("Remove", input, null);
        if (r?["ReturnValue"] is uint code && code != 0) throw new InvalidOperationException("Defender 설정 실패 (코드 " + code + ")");
    }

    async Task<(bool Ok, string Msg)> RevertAsrAsync(SettingChange ch, string by, CancellationToken ct)
    {
        switch (ch.Kind)
        {
            case "asr":
                // An unparseable Prev returns false, so the record stays active and can be
                // retried.
                if (AsrHelper.ParsePrev(ch.Prev) is not var (id, prev)) return (false, "이전 값 기록 형식 오류 (되돌리지 않음)");
                return (await Exec().RunAsync($"ASR 규칙 되돌리기 {id} → {AsrHelper.ModeText(prev)} · 승인 {by}",
                    ct => { if (prev is { } m) SetAsr(id, m); else RemoveAsr(id); return Task.CompletedTask; }, ct).ConfigureAwait(false), "이전 상태(" + AsrHelper.ModeText(prev) + ")로");
            case "cfa":
                // Prev was written as an invariant integer by CfaApplyAsync. An unknown mode value
                // refuses the revert.
                if (!int.TryParse(ch.Prev, out var cp) || CfaHelper.ToMode(cp) is not { } pm) return (false, "이전 값 기록 형식 오류 (되돌리지 않음)");
                return (await Exec().RunAsync("랜섬웨어 방지 되돌리기 → " + CfaHelper.ModeText(pm) + " · 승인 " + by, ct => { SetCfa(pm); return Task.CompletedTask; }, ct).ConfigureAwait(false),
                    "이전 상태(" + CfaHelper.ModeText(pm) + ")로");

            case "lsa":
                return await RevertLsaAsync(ch, by, ct).ConfigureAwait(false);

            case "logging":
                // Falls back to a new SystemClock when the injected clock is not a SystemClock,
                // because AiCenter needs that concrete type.
                var ai = new AiCenter(_paths, _clock as SystemClock ?? new SystemClock(), _dryRun, _w);
                var r1 = await ai.SecurityAsync(new[] { "security", "harden", "h-audit-proc", "--approve", by, "--revert" }).ConfigureAwait(false);
                var r2 = await ai.SecurityAsync(new[] { "security", "harden", "h-psl", "--approve", by, "--revert" }).ConfigureAwait(false);
                // Counted as reverted only when both reverts return 0.
                return (r1 == 0 && r2 == 0, "예방 강화 값 되돌림 (원래 켜져 있던 것은 그대로)");
            default:
                return (false, "알 수 없는 기록");
        }
    }

    /// <summary>제어된 폴더 액세스 현재 상태.</summary>
    public static CfaMode? CfaNow()
    {
        try
        {
            using var q = new ManagementObjectSearcher(MpNs,
                "SELECT EnableControlledFolderAccess FROM MSFT_MpPreference");
            foreach (ManagementObject mo in q.Get())
                using (mo)
                    return CfaHelper.ToMode(mo["EnableControlledFolderAccess"] is byte b ? b : (int?)null);
        }
        catch (Exception e) when (e is ManagementException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException
                                   or NotImplementedException) { }
        return null;
    }

    public static bool CfaPolicyManaged()
    {
        try
        {
            using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Policies\Microsoft\Windows Defender\Windows Defender Exploit Guard\Controlled Folder Access");
            // Only the EnableControlledFolderAccess value counts as policy. The key existing
            // without that value does not.
            return k?.GetValue("EnableControlledFolderAccess") is not null;
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException) { return false; }
    }

    /// <summary>최근 N일 제어된 폴더 액세스 이벤트 — 1124(막힘)·1123(막힐 뻔함=기록만)과 막힌 앱.</summary>
    public static (int Blocked, int WouldBlock, List<(string App, int Count)> Apps) CfaHits(int days)
    {
        try { return ReadCfaHits(days); } catch (TypeLoadException) { return (0, 0, []); }
    }

    static (int Blocked, int WouldBlock, List<(string App, int Count)> Apps) ReadCfaHits(int days)
    {
        var blocked = 0; var would = 0;
        var apps = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var ms = (long)TimeSpan.FromDays(days).TotalMilliseconds;
            using var r = new EventLogReader(new EventLogQuery(
                "Microsoft-Windows-Windows Defender/Operational", PathType.LogName,
                $"*[System[(EventID=1123 or EventID=1124) and TimeCreated[timediff(@SystemTime) <= {ms}]]]")
            { ReverseDirection = true });
            for (var n = 0; n < 5000; n++)
            {
                using var e = r.ReadEvent(); if (e is null) break;
                // 1123 counts as would-block. Everything else, which the query limits to 1124,
                // counts as blocked.
                if (e.Id == 1123) would++; else blocked++;
                // Events without a process name are grouped under "?".
                var app = Path.GetFileName(EventData(e, "Process Name") ?? "?");
                apps[app] = apps.GetValueOrDefault(app) + 1;
            }
        }
        catch (EventLogException) { }
        catch (UnauthorizedAccessException) { }
        // Apps are sorted by descending count. CfaPrint shows the first 8.
        return (blocked, would, apps.OrderByDescending(x => x.Value).Select(x => (x.Key, x.Value)).ToList());
    }

    /// <summary>랜섬웨어 방지를 '기록만'으로 켠 뒤 며칠 지났는가 — 검토 근거.</summary>
    public int CfaAuditDays()
    {
        var set = Load().Active.Where(x => x.Kind == "cfa" && x.Title.Contains("기록만", StringComparison.Ordinal))
            .OrderByDescending(x => x.WhenUtc).FirstOrDefault();
        return set is null ? 0 : Math.Max(0, (int)(_clock.Now.ToUniversalTime() - set.WhenUtc).TotalDays);
    }

    public void CfaPrint()
    {
        var mode = CfaNow();
        var hits = CfaHits(30);
        var days = CfaAuditDays();
        _w($"랜섬웨어 방지 (제어된 폴더 액세스): 지금 {CfaHelper.ModeText(mode)} · 30일 막힘 {hits.Blocked} · 막힐 뻔함(기록만) {hits.WouldBlock}");
        foreach (var (app, count) in hits.Apps.Take(8)) _w($"  - {app}: {count}번");
        _w(CfaHelper.Advise(mode, hits.WouldBlock, days) switch
        {
            CfaAdvice.Done => "이미 켜져 있습니다. 필요한 앱이 막히면 Windows 보안 > 랜섬웨어 방지 > 앱 허용에서 그 앱만 허용하세요.",
            CfaAdvice.TurnOn => $"기록만 {days}일 동안 막힐 뻔한 앱이 없습니다 → 켜기 추천: helper cfa on --approve 이름",
            CfaAdvice.KeepAudit => hits.WouldBlock > 0
                ? "막힐 뻔한 앱이 있습니다. 아는 앱이면 Windows 보안 > 랜섬웨어 방지 > 앱 허용에서 허용한 뒤 켜세요."
                : $"기록만 {days}일째 — 7일 지나면 판단합니다.",
            _ => "기록만으로 켜기 추천 (어떤 앱이 막힐지 먼저 봄): helper cfa audit --approve 이름",
        });
    }

    public async Task<bool> CfaApplyAsync(CfaMode mode, string by, CancellationToken ct)
    {
        if (!DefenderIsActiveAv())
        { _w("Microsoft Defender 가 지금 백신이 아니라 랜섬웨어 방지(제어된 폴더 액세스)를 바꾸지 않습니다."); return false; }
        if (CfaPolicyManaged()) { _w("회사 정책으로 관리되고 있어 바꾸지 않습니다 (IT 담당자에게 문의)."); return false; }
        // A null prev is refused so the record always holds a numeric previous mode to revert to.
        var prev = CfaNow();
        if (prev is null) { _w("지금 설정을 읽지 못해 바꾸지 않습니다."); return false; }
        if (prev == mode) { _w("이미 " + CfaHelper.ModeText(mode) + " 입니다."); return false; }
        var done = await Exec().RunAsync($"랜섬웨어 방지(제어된 폴더 액세스): {CfaHelper.ModeText(prev)} → {CfaHelper.ModeText(mode)} · 승인 {by}",
            ct => { SetCfa(mode); return Task.CompletedTask; }, ct).ConfigureAwait(false);
        if (!done || _dryRun) return done;
        // Stored as an invariant integer. RevertAsrAsync parses it back with int.TryParse.
        Record("cfa", "ControlledFolderAccess", ((int)prev.Value).ToString(System.Globalization.CultureInfo.InvariantCulture), "랜섬웨어 방지 → " + CfaHelper.ModeText(mode), by);
        _w(mode == CfaMode.Audit
            ? "기록만으로 켰습니다. 막지는 않고 어떤 앱이 보호 폴더를 바꾸려 했는지만 남깁니다. 7일쯤 뒤 [랜섬웨어 방지]에서 다시 확인하세요."
            : "켰습니다. 이제 믿을 수 없는 앱은 문서·사진·바탕 화면 등을 바꿀 수 없습니다. 필요한 앱이 막히면 Windows 보안 > 랜섬웨어 방지 > 앱 허용에서 그 앱만 허용하세요.");
        return true;
    }

    static void SetCfa(CfaMode mode)
    {
        using var cls = new ManagementClass(MpNs, "MSFT_MpPreference", null);
        using var input = cls.GetMethodParameters("Set");
        // Set changes only this one preference, so folder and app lists are untouched.
        input["EnableControlledFolderAccess"] = (byte)mode;
        using var r = cls.InvokeMethod("Set", input, null);
        if (r?["ReturnValue"] is uint code && code != 0) throw new InvalidOperationException("Defender 설정 실패 (코드 " + code + ")");
    }

    static int OsBuild()
    {
        using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
        // Returns 0 when the key or value is missing or not numeric.
        return int.TryParse(k?.GetValue("CurrentBuildNumber")?.ToString(), out var b) ? b : 0;
    }

    static int? Dw(string key, string name)
    {
        using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(key);
        // Only a REG_DWORD value comes back as int. Missing or other-typed values give null.
        return k?.GetValue(name) is int v ? v : null;
    }

    /// <summary>LSA 보호(RunAsPPL=2)·WDigest 끄기 — 승인 후 각각 하나의 레지스트리 값을 쓴다(UEFI 잠금 없음 → 되돌릴 수 있음). LSA 보호는 재부팅 후 적용.
    /// 22H2(빌드 22621) 미만에서 켜면 끄기가 어려워 — 도우미는 절대 켜지 않고 설명만 한다.</summary>
    public async Task<bool> LsaApplyAsync(string by, CancellationToken ct)
    {
        var lsa = Dw(@"SYSTEM\CurrentControlSet\Control\Lsa", "RunAsPPL");
        var wd = Dw(@"SYSTEM\CurrentControlSet\Control\SecurityProviders\WDigest", "UseLogonCredential");
        // LSA protection is set only when it is not already on and CanTurnOnLsa accepts this
        // build.
        var setLsa = !LsaHelper.LsaOn(lsa) && LsaHelper.CanTurnOnLsa(OsBuild());
        var setWd = LsaHelper.WDigestBad(wd);
        if (!setLsa && !setWd)
        { _w(LsaHelper.LsaOn(lsa) ? "LSA 보호가 이미 켜져 있고 WDigest 도 안전합니다." : "이 Windows 버전(빌드 22621 미만)에서는 LSA 보호를 켜면 되돌리기가 어려워 Zennerix 가 대신 켜지 않습니다. Windows 보안 > 장치 보안 > 코어 격리에서 직접 켜세요."); return false; }
        // Prev captures both values even if only one is changing, so the revert always restores
        // both.
        var prev = LsaHelper.Prev(lsa, wd);
        var what = string.Join(" · ", new[] { setLsa ? "LSA 보호 켜기 (RunAsPPL=2, UEFI 잠금 없음)" : null, setWd ? "WDigest 평문 암호 끄기 (UseLogonCredential=0)" : null }.Where(x => x is not null));
        var done = await Exec().RunAsync($"자격 증명 보호: {what} (이전: {prev}) · 승인 {by}",
            ct =>
            {
                // Each value is written only when selected. The other value is left as it was.
                if (setLsa)
                    using (var k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Control\Lsa", true)
                                   ?? throw new InvalidOperationException("레지스트리를 열지 못함"))
                        k.SetValue("RunAsPPL", 2, Microsoft.Win32.RegistryValueKind.DWord);
                if (setWd)
                    using (var k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Control\SecurityProviders\WDigest", true)
                                   ?? throw new InvalidOperationException("레지스트리를 열지 못함"))
                        k.SetValue("UseLogonCredential", 0, Microsoft.Win32.RegistryValueKind.DWord);
                return Task.CompletedTask;
            }, ct).ConfigureAwait(false);
        // On failure or dry run nothing is recorded, so there is nothing to revert.
        if (!done || _dryRun) return done;
        Record("lsa", "LSA", prev, "자격 증명 보호 (" + what + ")", by);
        _w(what + " — PC 를 다시 시작해야 적용됩니다. 다시 시작한 뒤 스마트카드·지문 로그인이나 오래된 보안 프로그램이 안 되면 [장애조치 설정 도우미 되돌리기] 후 다시 시작하세요.");
        return true;
    }

    async Task<(bool Ok, string Msg)> RevertLsaAsync(SettingChange ch, string by, CancellationToken ct)
    {
        if (LsaHelper.ParsePrev(ch.Prev) is not var (lsa, wd)) return (false, "이전 값 기록 형식 오류 (되돌리지 않음)");
        var done = await Exec().RunAsync("자격 증명 보호 되돌리기 → " + ch.Prev + " · 승인 " + by,
            ct =>
            {
                // Both values are restored unconditionally. A value that was absent before is
                // deleted, not set to 0.
                using (var k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Control\Lsa", true)
                               ?? throw new InvalidOperationException("레지스트리를 열지 못함"))
                {
                    if (lsa is int l) k.SetValue("RunAsPPL", l, Microsoft.Win32.RegistryValueKind.DWord);
                    else k.DeleteValue("RunAsPPL", false);
                }
                using (var k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Control\SecurityProviders\WDigest", true)
                               ?? throw new InvalidOperationException("레지스트리를 열지 못함"))
                {
                    if (wd is int w) k.SetValue("UseLogonCredential", w, Microsoft.Win32.RegistryValueKind.DWord);
                    else k.DeleteValue("UseLogonCredential", false);
                }
                return Task.CompletedTask;
            }, ct).ConfigureAwait(false);
        return (done, "이전 값으로 (다시 시작한 뒤 적용)");
    }

    /// <summary>탐지 기록 켜기 — 감사 프로세스 + 스크립트 블록 로그(규칙이 판정하려면 필요).</summary>
    public async Task<bool> LoggingApplyAsync(string by, CancellationToken ct)
    {
        var ai = new AiCenter(_paths, _clock as SystemClock ?? new SystemClock(), _dryRun, _w);
        var a = await ai.SecurityAsync(new[] { "security", "harden", "h-audit-proc", "--approve", by }).ConfigureAwait(false);
        var b = await ai.SecurityAsync(new[] { "security", "harden", "h-psl", "--approve", by }).ConfigureAwait(false);
        if (a != 0 && b != 0) return false;
        Record("logging", "h-audit-proc,h-psl", "", "탐지 기록 켜기 (명령줄·PowerShell)", by);
        _w("탐지 기록을 켰습니다. 이제 '의심 PowerShell'·'Windows 내장 도구로 내려받기' 같은 보안 규칙이 판정할 수 있습니다. 주의: 명령에 직접 적은 암호도 보안 로그에 남을 수 있습니다 (관리자만 읽음).");
        return true;
    }

    /// <summary>내장 Administrator 계정(SID 가 -500 으로 끝남 — 이름은 Administrator 가 아닐 수 있다) 현황.</summary>
    public static (string Name, bool Enabled, int CanDisable)? BuiltInAdmin()
    {
        try
        {
            string? name = null; var disabled = false;
            // A WMI query with no namespace runs against the default root\cimv2.
            using (var q = new ManagementObjectSearcher("SELECT Name, SID, Disabled FROM Win32_UserAccount WHERE LocalAccount=TRUE"))
                foreach (ManagementObject o in q.Get())
                    using (o)
                    {
                        // The account is found by its -500 SID suffix because it may have been
                        // renamed.
                        if ((o["SID"]?.ToString() ?? "").EndsWith("-500", StringComparison.Ordinal))
                        {
                            name = o["Name"]?.ToString();
                            disabled = o["Disabled"] is true;
                        }
                    }
            if (name is null) return null;
            // 지금 -500 으로 로그인해 있는지 — 잠기지 않으려고 이때는 끄지 않는다
            using var ident = WindowsIdentity.GetCurrent();
            var current500 = ident.User?.Value.EndsWith("-500", StringComparison.Ordinal) ?? false;
            var admins = new WindowsPrincipal(ident).IsInRole(WindowsBuiltInRole.Administrator);
            // CanDisable is 1 only when the current user is not the -500 account and is in the
            // Administrators role. This guard keeps the user from locking themselves out.
            return (name, !disabled, !current500 && admins ? 1 : 0);
        }
        catch (Exception e) when (e is ManagementException or UnauthorizedAccessException or COMException or NotImplementedException) { return null; }
    }

    public async Task<bool> AdminApplyAsync(string by, CancellationToken ct)
    {
        var info = BuiltInAdmin();
        // A name containing a double quote is refused because it is placed inside quotes on the
        // net.exe command line.
        if (info is null || info.Value.Name.Contains('"')) { _w("기본 관리자 계정을 읽지 못했습니다 — 바꾸지 않습니다."); return false; }
        var (name, enabled, canDisable) = info.Value;
        if (!enabled) { _w("기본 관리자 계정이 이미 꺼져 있습니다."); return false; }
        if (canDisable == 0) { _w("지금 기본 관리자 계정으로 로그인해 있거나 다른 관리자 계정을 확인하지 못해 끄지 않습니다 (잠기지 않도록). 다른 관리자 계정으로 로그인한 뒤 다시 하세요."); return false; }
        var ok = await Exec().RunAsync("기본 관리자 계정 끄기: " + name + " (net user /active:no) · 승인 " + by,
            async ct =>
            {
                var c = await Native.RunChangeAsync("net.exe", "user \"" + name + "\" /active:no", Short, ct).ConfigureAwait(false);
                if (c != 0) throw new InvalidOperationException("net user 종료 코드 " + c);
            }, ct).ConfigureAwait(false);
        if (ok)
        {
            // Prev "on" is the only value RevertAdminAsync accepts for turning the account back
            // on.
            Record("admin", name, "on", SettingHelper.KindTitle("admin"), by);
            _w("기본 관리자 계정(" + name + ")을 껐습니다. 지금 쓰는 계정은 그대로입니다. [되돌리기]로 다시 켤 수 있습니다.");
        }
        return ok;
    }

    async Task<(bool Ok, string Msg)> RevertAdminAsync(SettingChange ch, string by, CancellationToken ct)
    {
        // Returns true so the record is marked reverted while the account stays off. Re-enabling
        // without a known prior state is avoided.
        if (ch.Prev != "on" || ch.Target.Length == 0 || ch.Target.Contains('"')) return (true, "원래 상태를 확인하지 못해 꺼 둔 그대로 둠 (안전 쪽)");
        var ok = await Exec().RunAsync("기본 관리자 계정 다시 켜기: " + ch.Target + " · 승인 " + by,
            async ct =>
            {
                var c = await Native.RunChangeAsync("net.exe", "user \"" + ch.Target + "\" /active:yes", Short, ct).ConfigureAwait(false);
                if (c != 0) throw new InvalidOperationException("net user 종료 코드 " + c);
            }, ct).ConfigureAwait(false);
        return (ok, "원래대로 켬");
    }

    /// <summary>공격 차단 규칙(ASR) — 추천대로 바꾼다 (표준 규칙은 차단, 확인된 규칙은 기록만).</summary>
    public async Task<int> AsrRecommendedAsync(string by, CancellationToken ct)
    {
        if (!DefenderIsActiveAv()) { _w("Microsoft Defender 가 지금 백신이 아니라 공격 차단 규칙을 쓸 수 없습니다."); return 0; }
        if (AsrPolicyManaged()) { _w("회사 정책으로 관리되는 PC 라 공격 차단 규칙을 바꾸지 않습니다."); return 0; }
        // Only BlockNow advice becomes Block and StartAudit becomes Audit. Every other advice is left
        // unchanged.
        var picks = AsrList()
            .Select(s => (S: s, A: AsrHelper.Advise(s, AsrAuditDays(s.Rule.Id))))
            .Where(x => x.A is AsrAdvice.BlockNow or AsrAdvice.StartAudit)
            .Select(x => (x.S.Rule, x.A == AsrAdvice.BlockNow ? AsrMode.Block : AsrMode.Audit))
            .ToList();
        if (picks.Count == 0) { _w("공격 차단 규칙: 바꿀 것이 없습니다."); return 0; }
        return await AsrApplyAsync(picks, by, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Matches the first GUID in the powercfg output, whatever its surrounding text or language.
    /// </summary>
    [GeneratedRegex("[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}")]
    private static partial Regex GuidRx();

    /// <summary>바꾼 것을 상태 파일에 남긴다 (dry-run 은 남기지 않음).</summary>
    void Record(string kind, string target, string prev, string title, string by)
    {
        if (_dryRun) return;
        // Reads the latest file each time so records written earlier by this instance are kept.
        var s = SettingHelperState.Load(StateFile);
        s.Changes.Add(new SettingChange { Kind = kind, Target = target, Prev = prev, Title = title, WhenUtc = _clock.Now.ToUniversalTime(), By = by });
        s.Save(StateFile);
    }

    /// <summary>지금 전원 구성 GUID (소문자) — 읽지 못하면 null.</summary>
    public async Task<string?> ActivePlanAsync(CancellationToken ct)
    {
        Native.Output o;
        try { o = await Native.RunReadOnlyAsync("powercfg.exe", "/getactivescheme", ct).ConfigureAwait(false); }
        catch (System.ComponentModel.Win32Exception) { return null; }   // powercfg 를 찾지 못함
        var m = GuidRx().Match(o.Text);
        // Lower-cased so the GUID compares the same way in IsPowerSaver and in revert.
        return m.Success ? m.Value.ToLowerInvariant() : null;
    }

    /// <summary>전원 구성이 '절전'이면 균형 조정으로 바꾼다.</summary>
    public async Task<bool> PowerApplyAsync(string by, CancellationToken ct)
    {
        var prev = await ActivePlanAsync(ct).ConfigureAwait(false);
        if (prev is null) { _w("지금 전원 구성을 읽지 못했습니다 (바꾸지 않음)."); return false; }
        if (!SettingHelper.IsPowerSaver(prev)) { _w("지금 전원 구성이 '절전'이 아닙니다 — 바꿀 필요가 없습니다."); return false; }
        var ok = await Exec().RunAsync("전원 구성 바꾸기: 절전 → 균형 조정 · 승인 " + by,
            async ct =>
            {
                // The same scheme GUID is recorded as Target below. Keep the two in step.
                var c = await Native.RunChangeAsync("powercfg.exe", "/setactive 381b4222-f694-41f0-9685-ff5bb260df2e", Short, ct).ConfigureAwait(false);
                if (c != 0) throw new InvalidOperationException("powercfg 종료 코드 " + c + " (균형 조정 구성이 지워진 PC 일 수 있음)");
            }, ct).ConfigureAwait(false);
        if (ok)
        {
            // Prev holds the earlier active scheme GUID, which the revert passes back to powercfg
            // /setactive.
            Record("power", "381b4222-f694-41f0-9685-ff5bb260df2e", prev, SettingHelper.KindTitle("power"), by);
            _w("균형 조정으로 바꿨습니다 (바로 적용). 노트북을 배터리로 쓸 때는 사용 시간이 조금 줄 수 있습니다.");
        }
        return ok;
    }

    /// <summary>UAC 관련 정책 값 (없으면 null).</summary>
    public static Dictionary<string, int?> ReadUac()
    {
        using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System");
        // The key names come from UacDefaults. A missing or non-DWORD value reads as null, which
        // revert treats as "delete".
        return SettingHelper.UacDefaults.ToDictionary(d => d.Item1, d => k?.GetValue(d.Item1) is int v ? v : (int?)null);
    }

    public async Task<bool> UacApplyAsync(string by, CancellationToken ct)
    {
        var current = ReadUac();
        if (!SettingHelper.UacNeedsFix(current["EnableLUA"], current["ConsentPromptBehaviorAdmin"]))
        { _w("UAC 가 이미 켜져 있고 알림 단계도 정상입니다 — 바꿀 필요가 없습니다."); return false; }
        // Prev is captured before any write so the revert can restore or delete each value.
        var prev = SettingHelper.UacPrev(current);
        var ok = await Exec().RunAsync("사용자 계정 컨트롤 기본값으로 (이전: " + prev + ") · 승인 " + by, ct =>
        {
            using var k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", true)
                          ?? throw new InvalidOperationException("레지스트리를 열지 못함");
            // Every default is written, including values that were already correct.
            foreach (var (name, value) in SettingHelper.UacDefaults)
                k.SetValue(name, value, Microsoft.Win32.RegistryValueKind.DWord);
            return Task.CompletedTask;
        }, ct).ConfigureAwait(false);
        if (ok)
        {
            Record("uac", "UAC", prev, SettingHelper.KindTitle("uac"), by);
            _w("UAC 를 기본값으로 바꿨습니다. PC 를 다시 시작해야 적용됩니다. 회사 정책(그룹 정책)으로 꺼 둔 PC 는 다시 꺼질 수 있으니 IT 담당자에게 확인하세요.");
        }
        return ok;
    }

    /// <summary>Windows 복구 환경이 켜져 있는가 (알 수 없으면 null).</summary>
    public static async Task<bool?> WinReAsync(CancellationToken ct)
    {
        Native.Output o;
        try { o = await Native.RunReadOnlyAsync("reagentc.exe", "/info", ct).ConfigureAwait(false); }
        catch (System.ComponentModel.Win32Exception) { return null; }   // reagentc 를 찾지 못함
        return RecoveryOutput.WinRe(o.Text);
    }

    public async Task<bool> WinReApplyAsync(string by, CancellationToken ct)
    {
        var prev = await WinReAsync(ct).ConfigureAwait(false);
        // An unknown state (null) still goes ahead, but it is recorded as "unknown" so the revert
        // will not turn WinRE off.
        if (prev == true) { _w("Windows 복구 환경이 이미 켜져 있습니다."); return false; }
        var ok = await Exec().RunAsync("Windows 복구 환경 켜기 · 승인 " + by,
            async ct =>
            {
                var c = await Native.RunChangeAsync("reagentc.exe", "/enable", Short, ct).ConfigureAwait(false);
                if (c != 0) throw new InvalidOperationException("복구 환경 명령 종료 코드 " + c + " (복구 파티션·Winre.wim 이 없으면 켤 수 없음 — 서비스센터·IT 담당자 확인)");
            }, ct).ConfigureAwait(false);
        if (ok)
        {
            Record("winre", "WinRE", prev == false ? "off" : "unknown", SettingHelper.KindTitle("winre"), by);
            _w("Windows 복구 환경을 켰습니다. 이제 Windows 가 켜지지 않을 때 자동 복구·초기화를 쓸 수 있습니다.");
        }
        return ok;
    }

    /// <summary>빠른 컴퓨터 복구 설정을 XML 로 써서 reagentc 로 적용한 뒤 임시 파일을 지운다.</summary>
    async Task<bool> QmrSetAsync(string getOutput, bool on, string title, CancellationToken ct)
    {
        var xml = SettingHelper.QmrXml(getOutput, on) ?? throw new InvalidOperationException("복구 설정 형식을 알 수 없음");
        // A fixed file name under LogDir. It is written, used and then deleted in finally, even
        // when reagentc fails.
        var file = Path.Combine(_paths.LogDir, "qmr_settings.xml");
        return await Exec().RunAsync(title,
            async ct =>
            {
                // UTF-8 without a BOM.
                await File.WriteAllTextAsync(file, xml, new UTF8Encoding(false), ct).ConfigureAwait(false);
                try
                {
                    var c = await Native.RunChangeAsync("reagentc.exe", "/setrecoverysettings /path \"" + file + "\"", Short, ct).ConfigureAwait(false);
                    if (c != 0) throw new InvalidOperationException("복구 설정 명령 종료 코드 " + c + " (Windows 11 24H2 이상·관리자 권한 필요)");
                }
                finally
                {
                    try { File.Delete(file); } catch (IOException) { }
                }
            }, ct).ConfigureAwait(false);
    }

    public async Task<bool> QmrApplyAsync(string by, CancellationToken ct)
    {
        string text;
        try { text = (await Native.RunReadOnlyAsync("reagentc.exe", "/getrecoverysettings", ct).ConfigureAwait(false)).Text; }
        catch (System.ComponentModel.Win32Exception) { text = ""; }   // reagentc 를 찾지 못함 = 읽지 못함
        var on = RecoveryOutput.QuickRecovery(text);
        if (on == true) { _w("빠른 컴퓨터 복구가 이미 켜져 있습니다."); return false; }
        if (on is null) { _w("이 PC 에서는 빠른 컴퓨터 복구 상태를 읽지 못했습니다 (Windows 11 24H2 이상에서만 지원). 설정 > 시스템 > 복구에서 확인하세요."); return false; }
        // Refuses when Wi-Fi details are present or when the XML cannot be rebuilt, rather than
        // writing settings back incompletely.
        if (SettingHelper.QmrHasWifi(text) || SettingHelper.QmrXml(text, true) is null)
        { _w("복구용 와이파이 정보가 들어 있어 Zennerix 가 대신 바꾸지 않습니다 (암호를 다시 써야 함). 설정 > 시스템 > 복구 > 빠른 컴퓨터 복구에서 직접 켜세요."); return false; }
        var ok = await QmrSetAsync(text, true, "빠른 컴퓨터 복구 켜기 (복구 설정 CloudRemediation=1) · 승인 " + by, ct).ConfigureAwait(false);
        if (ok)
        {
            // Prev is "off" because on == false is the only case that reaches here.
            Record("qmr", "QMR", "off", SettingHelper.KindTitle("qmr"), by);
            _w("빠른 컴퓨터 복구를 켰습니다. Windows 가 반복해서 켜지지 않으면 복구 환경에서 인터넷으로 해결책을 찾아 적용합니다 (유선 또는 저장된 네트워크 필요).");
        }
        return ok;
    }

    /// <summary>백신 실시간 보호 정책 켜기.</summary>
    public async Task<bool> AvApplyAsync(string by, CancellationToken ct)
    {
        var r = await new AiCenter(_paths, _clock as SystemClock ?? new SystemClock(), _dryRun, _w)
            .SecurityAsync(new[] { "security", "harden", "h-realtime", "--approve", by }).ConfigureAwait(false);
        // Nothing is recorded unless the harden step returns 0.
        if (r != 0) return false;
        Record("av", "h-realtime", "", "백신 실시간 보호 켜기", by);
        _w("실시간 보호 정책을 켰습니다. Windows 보안 화면에서 '실시간 보호: 켜짐'인지 확인하세요 (다른 백신이 설치돼 있으면 그 백신이 대신 보호합니다).");
        return true;
    }

    /// <summary>PC가 갑자기 느릴 때 — 1초 동안의 CPU 사용량과 메모리로 부하가 큰 프로그램 후보를 찾는다.</summary>
    public static async Task<List<LoadCandidate>> LoadCandidatesAsync(CancellationToken ct, IEnumerable<string>? include = null)
    {
        // First CPU-time snapshot. Processes that cannot be read are left out and later show 0%
        // CPU.
        var first = new Dictionary<int, TimeSpan>();
        foreach (var p in Process.GetProcesses())
            using (p)
                try { first[p.Id] = p.TotalProcessorTime; } catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException) { }
        var sw = Stopwatch.StartNew();
        await Task.Delay(1000, ct).ConfigureAwait(false);
        // CPU time available across all cores. Example: 4 cores over 1.0 s gives 4 core-seconds,
        // so a process that used 1 s of CPU shows 25%.
        var wall = sw.Elapsed.TotalSeconds * Environment.ProcessorCount;
        var procs = new List<LoadProcess>();
        foreach (var p in Process.GetProcesses())
            using (p)
                try
                {
                    // Skips this process and PID 0.
                    if (p.Id == Environment.ProcessId || p.Id == 0) continue;
                    // Processes started after the first snapshot have no baseline and get 0.
                    var cpu = first.TryGetValue(p.Id, out var t0) ? (p.TotalProcessorTime - t0).TotalSeconds / wall * 100.0 : 0;
                    string? path = null;
                    try { path = p.MainModule?.FileName; } catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException or NotSupportedException) { }
                    // Working set in MiB (bytes / 1,048,576). HasWindow comes from a non-zero main
                    // window handle.
                    procs.Add(new LoadProcess(p.Id, p.ProcessName, path, Math.Max(0, cpu), p.WorkingSet64 / 1048576.0, p.MainWindowHandle != IntPtr.Zero));
                }
                catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException) { }
        return SettingHelper.ClassifyLoad(procs, 8, 25, 1500, include);
    }

    /// <summary>비추천은 빼고 닫는다 — 실제로 닫은 수를 돌린다.
    /// 닫기는 WM_CLOSE 만 보낸다: 저장 대화상자에 답하지 않은 프로그램은 끝내지 않고 그대로 둔다.</summary>
    public async Task<int> LoadCloseAsync(IReadOnlyList<LoadCandidate> picked, string by, CancellationToken ct)
    {
        var n = 0;
        // Candidates advised Keep are never closed, even if the user picked them.
        foreach (var c in picked.Where(x => x.Advice != LoadAdvice.Keep))
        {
            Process p;
            // ArgumentException means the PID no longer exists.
            try { p = Process.GetProcessById(c.Proc.Pid); }
            catch (ArgumentException) { _w("  " + c.Proc.Name + ": 이미 닫혀 있음"); continue; }
            using (p)
            {
                var asked = false;
                var ok = await Exec().RunAsync($"과부하 프로그램 닫기 요청: {c.Proc.Name} (PID {c.Proc.Pid}, {c.Reason}) · 승인 {by}",
                    _ => { asked = p.CloseMainWindow(); return Task.CompletedTask; }, ct).ConfigureAwait(false);
                if (!ok || _dryRun) continue;
                if (!asked) { _w("  " + c.Proc.Name + ": 창이 없어 닫기를 요청하지 못했습니다 (그대로 둠)."); continue; }
                // WaitForExit blocks for up to 10 s, so it runs off the caller's thread.
                var gone = await Task.Run(() => p.WaitForExit(10000), ct).ConfigureAwait(false);
                // Prev holds the executable path so the revert can relaunch it. It is empty when
                // the path could not be read.
                if (gone) { Record("load", c.Proc.Name, c.Proc.Path ?? "", c.Proc.Name + " 닫음", by); n++; _w("  " + c.Proc.Name + ": 닫혔습니다."); }
                else _w("  " + c.Proc.Name + ": 아직 열려 있습니다 — '저장하시겠습니까?' 창이 떴는지 확인해 직접 답하세요 (Zennerix 는 강제로 끄지 않음).");
            }
        }
        return n;
    }

    /// <summary>되돌릴 수 있는 기록 목록.</summary>
    public List<SettingChange> Active() => Load().Active.ToList();

    SettingHelperState Load()
    {
        var s = SettingHelperState.Load(StateFile);
        // Expired restart entries are saved at once, except in dry-run, where they are cleared
        // only in memory.
        if (ExpireRestarts(s) && !_dryRun) s.Save(StateFile);
        return s;
    }

    /// <summary>기록된 변경 되돌리기. which 가 null 이면 전부.</summary>
    public async Task<int> RevertAsync(IReadOnlyCollection<int>? which, string by, CancellationToken ct)
    {
        var state = Load();
        var active = state.Active.ToList();
        if (active.Count == 0) { _w("설정 도우미로 바꾼 것이 없습니다."); return 0; }
        var n = 0;
        for (var i = 0; i < active.Count; i++)
        {
            // which holds 1-based numbers, the same numbering as the Status listing.
            if (which is not null && !which.Contains(i + 1)) continue;
            var ch = active[i];
            var (ok, msg) = await RevertOneAsync(ch, by, ct).ConfigureAwait(false);
            _w("  " + ch.Title + ": " + msg);
            // Only successful reverts are stamped. Failed ones stay active so they can be retried.
            if (ok && !_dryRun) { ch.RevertedUtc = _clock.Now.ToUniversalTime(); ch.RevertedBy = by; n++; }
        }
        // The state is saved once after the loop, and only when at least one entry was reverted.
        if (n > 0) { state.Save(StateFile); _w($"{n}개를 되돌렸습니다."); }
        return n;
    }

    async Task<(bool Ok, string Msg)> RevertOneAsync(SettingChange ch, string by, CancellationToken ct)
    {
        switch (ch.Kind)
        {
            case "power":
                if (!Guid.TryParse(ch.Prev, out var g)) return (false, "이전 전원 구성 기록 형식 오류 (되돌리지 않음)");
                // Round-tripping through Guid means only a well-formed GUID reaches the powercfg
                // command line.
                var gs = g.ToString("D");
                var a = await Exec().RunAsync("전원 구성 되돌리기 → " + gs + " · 승인 " + by,
                    async ct =>
                    {
                        var c = await Native.RunChangeAsync("powercfg.exe", "/setactive " + gs, Short, ct).ConfigureAwait(false);
                        if (c != 0) throw new InvalidOperationException("powercfg 종료 코드 " + c);
                    }, ct).ConfigureAwait(false);
                return (a, "이전 전원 구성으로");
            case "uac":
                if (SettingHelper.ParseUacPrev(ch.Prev) is not { } uacPrev) return (false, "이전 값 기록 형식 오류 (되돌리지 않음)");
                var ok = await Exec().RunAsync("사용자 계정 컨트롤 되돌리기 → " + ch.Prev + " · 승인 " + by, ct =>
                {
                    using var k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", true)
                                  ?? throw new InvalidOperationException("레지스트리를 열지 못함");
                    foreach (var (name, was) in uacPrev)
                    {
                        if (was is int v) k.SetValue(name, v, Microsoft.Win32.RegistryValueKind.DWord);
                        else k.DeleteValue(name, false);
                    }
                    return Task.CompletedTask;
                }, ct).ConfigureAwait(false);
                return (ok, "이전 값으로 (재부팅 뒤 적용)");
            case "winre":
                // 원래 켜져 있었다면 끄지 않는다 — 기록이 명확히 "off"일 때만 되돌린다
                if (ch.Prev != "off") return (true, "원래 상태를 확인하지 못해 켜 둔 그대로 둠 (안전 쪽)");
                var ok2 = await Exec().RunAsync("Windows 복구 환경 되돌리기 (원래 꺼져 있었음) · 승인 " + by,
                    async ct =>
                    {
                        var c = await Native.RunChangeAsync("reagentc.exe", "/disable", Short, ct).ConfigureAwait(false);
                        if (c != 0) throw new InvalidOperationException("복구 환경 명령 종료 코드 " + c);
                    }, ct).ConfigureAwait(false);
                return (ok2, "원래대로 끔");
            case "qmr":
                if (ch.Prev != "off") return (true, "원래 상태를 확인하지 못해 켜 둔 그대로 둠 (안전 쪽)");
                // Current settings are read fresh so the other recovery fields keep their present
                // values and only quick recovery is turned off.
                var current = (await Native.RunReadOnlyAsync("reagentc.exe", "/getrecoverysettings", ct).ConfigureAwait(false)).Text;
                if (SettingHelper.QmrXml(current, false) is null) return (false, "복구 설정 형식을 알 수 없어 되돌리지 않음 — 설정 > 시스템 > 복구에서 직접 끄세요");
                var ok3 = await QmrSetAsync(current, false, "빠른 컴퓨터 복구 되돌리기 (원래 꺼져 있었음) · 승인 " + by, ct).ConfigureAwait(false);
                return (ok3, "원래대로 끔");
            case "load":
                // 닫은 프로그램은 되돌릴 수 있다 — 기록된 실행 파일을 다시 연다
                if (ch.Prev.Length == 0 || !File.Exists(ch.Prev))
                    return (true, "실행 파일 위치 기록이 없어 직접 다시 여세요");
                // UseShellExecute opens the recorded path the way Explorer would.
                var ok4 = await Exec().RunAsync("닫은 프로그램 다시 열기: " + ch.Target + " · 승인 " + by,
                    ct => { using (Process.Start(new ProcessStartInfo(ch.Prev){UseShellExecute=true})) { } return Task.CompletedTask; }, ct).ConfigureAwait(false);
                return (ok4, "다시 열었습니다");
            case "av":
                // 되돌림 = 실시간 보호 정책을 예전 값으로
                var ai = new AiCenter(_paths, _clock as SystemClock ?? new SystemClock(), _dryRun, _w);
                var r = await ai.SecurityAsync(new[] { "security", "harden", "h-realtime", "--approve", by, "--revert" }).ConfigureAwait(false);
                return (r == 0, "예방 강화 값 되돌림");
            case "sense":
            case "move":
            case "restart":
                return await RevertSpaceAsync(ch, by, ct).ConfigureAwait(false);
            case "admin":
                return await RevertAdminAsync(ch, by, ct).ConfigureAwait(false);
            case "exclusions":
                return await RevertExclusionAsync(ch, by, ct).ConfigureAwait(false);
            // These kinds share RevertAsrAsync, which has its own switch.
            case "asr": case "cfa": case "lsa": case "logging":
                return await RevertAsrAsync(ch, by, ct).ConfigureAwait(false);
            default:
                return (false, "알 수 없는 기록");
        }
    }

    public void Status()
    {
        var all = Load().Changes;
        if (all.Count == 0) { _w("설정 도우미로 바꾼 것: 없음"); return; }
        // Numbered from 1 in this order, and these are the numbers users pass to RevertAsync.
        var active = all.Where(c => c.RevertedUtc is null).ToList();
        _w($"설정 도우미 기록 {all.Count}건 (되돌릴 수 있는 것 {active.Count}건)");
        for (var i = 0; i < active.Count; i++) _w($"  {i + 1}. {SettingHelper.Describe(active[i])}");
        foreach (var c in all.Where(c => c.RevertedUtc is not null))
            _w($"  · 되돌림: {c.Title} ({c.RevertedUtc.Value.ToLocalTime():MM-dd HH:mm} · {c.RevertedBy})");
    }

    // ── 위험한 백신 검사 제외 ──

    /// <summary>Defender 검사 제외 중 위험한 것 — (표시 항목, 위험한 이유).</summary>
    public static List<(string Entry,string Reason)> RiskyExclusions()
    {
        var found=new List<(string,string)>();
        try
        {
            // The prefixes here must match the ones ExclusionProp strips off.
            foreach(var (prop,prefix) in new[]{("Paths",""),("Processes","프로세스:"),("Extensions","확장자:")})
            {
                using var k=Microsoft.Win32.Registry.LocalMachine.OpenSubKey($@"SOFTWARE\Microsoft\Windows Defender\Exclusions\{prop}");
                if(k is null) continue;
                // Skips the key's unnamed default value.
                foreach(var name in k.GetValueNames().Where(n=>n.Length>0))
                {
                    var why=UsageSecurity.Risky(prefix+name);
                    if(why is not null) found.Add((prefix+name,why));
                }
            }
        }catch(Exception e) when(e is System.Security.SecurityException or UnauthorizedAccessException or IOException){}
        return found;
    }

    /// <summary>"프로세스:"/"확장자:" 접두 + 경로. Paths는 프로퍼티가 ExclusionPath.</summary>
    static (string Prop,string Value) ExclusionProp(string entry) => entry.StartsWith("프로세스:",StringComparison.Ordinal)
        ? ("ExclusionProcess",entry[5..])
        : entry.StartsWith("확장자:",StringComparison.Ordinal)
            ? ("ExclusionExtension",entry[4..])
            : ("ExclusionPath",entry);

    // WMI MSFT_MpPreference.Add/Remove — ASR/CFA 와 같은 이유로 PowerShell 우회.
    static void MpPreference(string method,string entry)
    {
        // Example: "프로세스:a.exe" becomes ("ExclusionProcess", "a.exe"). The slice lengths 5 and 4
        // equal the character counts of the two prefixes.
        var (prop,value)=ExclusionProp(entry);
        using var cls=new ManagementClass(MpNs,"MSFT_MpPreference",null);
        using var input=cls.GetMethodParameters(method);
        input[prop]=new[]{value};
        using var r=cls.InvokeMethod(method,input,null);
        if(r?["ReturnValue"] is uint code && code!=0) throw new InvalidOperationException("Defender 설정 실패 (코드 "+code+")");
    }

    /// <summary>추천(빼야 함)을 위험한 이유와 함께 창에 보이고 승인을 받아 뺀다.</summary>
    public async Task<bool> ExclusionsApplyAsync(string by,CancellationToken ct)
    {
        var risky=RiskyExclusions();
        if(risky.Count==0){_w("  빼야 할 위험한 검사 제외가 없습니다.");return false;}
        var done=0;
        foreach(var (entry,why) in risky)
        {
            if(!await Exec().RunAsync($"위험한 백신 검사 제외 빼기: {entry} — {why} · 승인 {by} (되돌리기: 설정 도우미 기록)",
                ct=>{ MpPreference("Remove",entry); return Task.CompletedTask; }, ct).ConfigureAwait(false))
            { _w("  "+entry+": 빼지 못함 — 변조 보호나 회사 정책이 막았을 수 있습니다 (Windows 보안에서 직접 빼세요)."); continue; }
            if(_dryRun) continue;
            // Prev is the entry with its prefix, so the revert re-adds it through the same
            // ExclusionProp mapping.
            Record("exclusions",entry,entry,"위험한 백신 검사 제외 빼기: "+entry,by);
            done++;
        }
        if(done>0) _w($"  위험한 검사 제외 {done}개를 뺐습니다. 필요한 프로그램이 있으면 [되돌리기]로 다시 넣을 수 있습니다.");
        return done>0;
    }

    async Task<(bool Ok,string Msg)> RevertExclusionAsync(SettingChange ch,string by,CancellationToken ct)
    {
        var ok=await Exec().RunAsync("백신 검사 제외 다시 넣기: "+ch.Prev+" · 승인 "+by,
            _=>{ MpPreference("Add",ch.Prev); return Task.CompletedTask; }, ct).ConfigureAwait(false);
        return (ok,"다시 넣었습니다");
    }

    /// <summary>추천(닫아도 되는 것)만 골라 닫기 흐름 — 비추천·유지는 제외.</summary>
    public async Task<bool> LoadCloseRecommendedAsync(string by,CancellationToken ct)
    {
        var all=await LoadCandidatesAsync(ct).ConfigureAwait(false);
        var rec=all.Where(x=>x.Advice==LoadAdvice.Close).ToList();
        if(rec.Count==0){_w("  닫기를 추천할 프로그램이 없습니다 (지금은 부하가 내려갔거나 Windows·백신·백그라운드 프로그램).");return false;}
        var n=await LoadCloseAsync(rec,by,ct).ConfigureAwait(false);
        return n>0;
    }

    /// <summary>추천(옮기기)만 골라 옮김 흐름 — 판단은 BigFiles(30일·500MB).</summary>
    public async Task<bool> MoveRecommendedAsync(string by,CancellationToken ct)
    {
        var rec=BigFiles(DateTime.UtcNow).Where(c=>c.Advice==MoveAdvice.Move).ToList();
        if(rec.Count==0){_w("  옮기기를 추천할 오래된 큰 파일이 없습니다.");return false;}
        var n=await MoveAsync(rec,null,by,ct).ConfigureAwait(false);
        return n>0;
    }

    /// <summary>추천(브라우저 캐시 비우기)만 — 방문 기록·쿠키는 건드리지 않음.</summary>
    public async Task<bool> BrowserCleanClosedAsync(string by,CancellationToken ct)
    {
        // Only closed browsers with a non-empty cache are chosen.
        var rec=BrowserCaches().Where(b=>!b.Open&&b.Bytes>0).Select(b=>b.Name).ToList();
        if(rec.Count==0){_w("  비울 브라우저 캐시가 없습니다 (열려 있는 브라우저는 닫은 뒤 다시 하세요).");return false;}
        var n=await BrowserCleanAsync(rec,by,ct).ConfigureAwait(false);
        return n>0;
    }

    /// <summary>저장소 센스(임시 파일·휴지통 자동 정리) 켜기.</summary>
    public async Task<bool> SenseApplyAsync(string by, CancellationToken ct)
    {
        const string key = @"Software\Microsoft\Windows\CurrentVersion\StorageSense\Parameters\StoragePolicy";
        int? prev;
        using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(key))
            prev = k?.GetValue("01") is int v ? v : null;
        if (prev == 1) { _w("저장소 센스가 이미 켜져 있습니다."); return false; }
        var done = await Exec().RunAsync($"저장소 센스 켜기 (이전: {(prev is int p ? p.ToString(CultureInfo.InvariantCulture) : "없음")}) · 승인 {by}",
            ct =>
            {
                using var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(key, true)
                              ?? throw new InvalidOperationException("레지스트리를 열지 못함");
                k.SetValue("01", 1, Microsoft.Win32.RegistryValueKind.DWord);
                return Task.CompletedTask;
            }, ct).ConfigureAwait(false);
        if (done)
        {
            // "-" marks that the value was absent. RevertSpaceAsync then deletes it instead of
            // setting it.
            Record("sense", "StorageSense", prev is int q ? q.ToString(CultureInfo.InvariantCulture) : "-", SettingHelper.KindTitle("sense"), by);
            _w("저장소 센스를 켰습니다. 디스크 공간이 부족해지면 Windows 가 임시 파일·휴지통의 오래된 파일을 스스로 정리합니다 (설정 > 시스템 > 저장소에서 바꿀 수 있음).");
        }
        return done;
    }

    /// <summary>사용자 폴더 (이름, 실제 경로) — 다운로드는 이동된 경로를 우선한다.</summary>
    static IEnumerable<(string Name, string Path)> UserFolders()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string? downloads = null;
        using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders"))
            downloads = k?.GetValue("{374DE290-123F-4565-9164-39C4925E467B}") as string;   // KNOWNFOLDERID Downloads
        // Falls back to the profile's Downloads folder when the registry value is missing or
        // blank.
        yield return ("다운로드", string.IsNullOrWhiteSpace(downloads) ? Path.Combine(home, "Downloads") : downloads);
        yield return ("바탕 화면", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
        yield return ("동영상", Environment.GetFolderPath(Environment.SpecialFolder.MyVideos));
    }

    /// <summary>오래된 큰 파일 — 사용자 폴더에서 500MB 이상인 파일을 모아 분류한다.
    /// 숨김·시스템·재분석 지점은 건너뛴다.</summary>
    public static List<BigFileCandidate> BigFiles(DateTime nowUtc)
    {
        var opt = new EnumerationOptions
        {
            RecurseSubdirectories = true, IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint,
        };
        var scanned = new List<BigFile>();
        foreach (var (name, path) in UserFolders().Where(x => x.Path.Length > 0 && Directory.Exists(x.Path)))
        {
            var count = 0;
            try
            {
                foreach (var f in new DirectoryInfo(path).EnumerateFiles("*", opt))
                {
                    // Every file counts toward the 50,000 limit, small ones included.
                    if (++count > 50000) break;     // 폴더 하나가 스캔을 끌고 가지 않도록
                    // 524,288,000 = 500 × 1024 × 1024 bytes.
                    if (f.Length >= SpaceHelper.BigFileBytes) scanned.Add(new BigFile(f.FullName, f.Length, f.LastWriteTimeUtc, name));
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* 읽지 못한 폴더는 건너뜀 */ }
        }
        // Files older than 30 days at nowUtc are the ones classified for moving.
        return SpaceHelper.ClassifyBigFiles(scanned, nowUtc, SpaceHelper.BigFileBytes, SpaceHelper.OldDays);
    }

    /// <summary>드라이브 여유(고정 디스크만 — 외장·USB는 빠질 수 있어 대상으로 삼지 않는다).</summary>
    public static List<DriveSpace> Drives()
    {
        // The system drive letter comes from the System32 path, with 'C' if the root cannot be
        // read.
        var sys = char.ToUpperInvariant(Path.GetPathRoot(Environment.SystemDirectory)?[0] ?? 'C');
        var list = new List<DriveSpace>();
        foreach (var d in DriveInfo.GetDrives())
        {
            try { if (d.IsReady) list.Add(new DriveSpace(char.ToUpperInvariant(d.Name[0]), d.DriveType == DriveType.Fixed, char.ToUpperInvariant(d.Name[0]) == sys, d.AvailableFreeSpace)); }
            catch (IOException) { /* 꺼진 장치 */ }
        }
        return list;
    }

    /// <summary>큰 파일을 다른 드라이브로 옮김 — 이동뿐(복사·삭제 없음), 각각 승인·기록·원복 가능. 대상 폴더는 "Zennerix_옮긴파일".</summary>
    public async Task<int> MoveAsync(IReadOnlyList<BigFileCandidate> picked, char? target, string by, CancellationToken ct)
    {
        // Keep 은 애초에 옮김 목록에 오지 않지만, 여기서도 다시 막는다.
        var moving = picked.Where(p => p.Advice != MoveAdvice.Keep && File.Exists(p.File.Path)).ToList();
        if (moving.Count == 0) { _w("옮길 파일이 없습니다."); return 0; }
        var need = moving.Sum(f => f.File.Bytes);
        var drives = Drives();
        // An explicit target must be fixed, not the system drive, and have need + 1 GiB free.
        // Example: two 600 MiB files need 1,200 MiB + 1,024 MiB free.
        var letter = target is char t
            ? drives.FirstOrDefault(d => d.Letter == char.ToUpperInvariant(t) && d.Fixed && !d.System && d.FreeBytes >= need + SpaceHelper.MarginBytes)?.Letter
            : SpaceHelper.PickTarget(drives, need);
        if (letter is not char dest0) { _w("옮길 곳이 없습니다: 시스템 드라이브가 아닌 고정 디스크에 " + SpaceHelper.Size(need + SpaceHelper.MarginBytes) + " 이상 여유가 필요합니다. 외장 드라이브·USB 는 빠질 수 있어 고르지 않습니다."); return 0; }
        var n = 0;
        foreach (var f in moving)
        {
            // File.Exists is passed in so DestPath can avoid names that already exist at the
            // destination.
            var dest = SpaceHelper.DestPath(dest0, f.File.Folder, Path.GetFileName(f.File.Path), File.Exists);
            var src = f.File.Path;
            var ok = await Exec().RunAsync($"큰 파일 옮기기: {src} → {dest} ({SpaceHelper.Size(f.File.Bytes)}) · 승인 {by}",
                ct => { Directory.CreateDirectory(Path.GetDirectoryName(dest)!); File.Move(src, dest); return Task.CompletedTask; }, ct).ConfigureAwait(false);
            // Target is the new path and Prev the original. RevertSpaceAsync moves it back in that
            // direction.
            if (ok && !_dryRun) { Record("move", dest, src, $"{Path.GetFileName(src)} → {dest0}: 로 옮김", by); n++; }
        }
        if (n > 0) _w($"{n}개를 {dest0}:\\Zennerix_옮긴파일 로 옮겼습니다 (지우지 않음). 다시 필요하면 그 폴더에서 열거나 [되돌리기]로 제자리로.");
        return n;
    }

    /// <summary>브라우저 캐시: (표시 이름, 프로세스 이름, 바이트, 캐시 폴더 전체 경로 목록, 실행 중 여부) — 프로필 폴더를 모두 훑는다.</summary>
    public static List<(string Name, string Exe, long Bytes, List<string> Dirs, bool Open)> BrowserCaches()
    {
        // Browser paths from SpaceHelper.Browsers are relative to the user profile root.
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var list = new List<(string, string, long, List<string>, bool)>();
        foreach (var (name, path, exe) in SpaceHelper.Browsers)
        {
            var userData = Path.Combine(home, path);
            if (!Directory.Exists(userData)) continue;
            var dirs = new List<string>();
            long bytes = 0;
            try
            {
                foreach (var prof in Directory.GetDirectories(userData).Where(d => SpaceHelper.IsProfileDir(Path.GetFileName(d))))
                    foreach (var cacheDir in SpaceHelper.CacheDirs.Select(x => Path.Combine(prof, x)).Where(Directory.Exists))
                    { dirs.Add(cacheDir); bytes += Size(cacheDir); }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* 발견 실패 = 비울 게 없는 것으로 조용히 남음 */ }
            // A browser counts as open if any process with that name is running.
            var running = Process.GetProcessesByName(exe);
            var open = running.Length > 0;
            foreach (var p in running) p.Dispose();
            // Browsers with no cache folders are left out of the list.
            if (dirs.Count > 0) list.Add((name, exe, bytes, dirs, open));
        }
        return list;
    }
    static long Size(string dir)
    {
        long b = 0;
        // Counts files only, recursing into subfolders. On an error the partial sum so far is
        // returned.
        try { foreach (var f in new DirectoryInfo(dir).EnumerateFiles("*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true })) b += f.Length; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* 발견 실패 = 비울 게 없는 것으로 조용히 남음 */ }
        return b;
    }

    /// <summary>닫힌 브라우저의 캐시만 비움 — 각각 승인·기록. (닫히지 않은 건 건너뜀)</summary>
    public async Task<long> BrowserCleanAsync(IReadOnlyCollection<string> names, string by, CancellationToken ct)
    {
        long freed = 0;
        // Caches are re-scanned so Open reflects the state at cleaning time.
        foreach (var b in BrowserCaches().Where(x => names.Contains(x.Name, StringComparer.OrdinalIgnoreCase)))
        {
            if (b.Open) { _w("  " + b.Name + ": 열려 있어 건너뜀 — 브라우저를 모두 닫고 다시 하세요."); continue; }
            var ok = await Exec().RunAsync($"브라우저 캐시 비우기: {b.Name} ({SpaceHelper.Size(b.Bytes)}, 캐시 폴더 {b.Dirs.Count}개 · 방문 기록·쿠키·암호는 그대로) · 승인 {by}",
                ct => { foreach (var d in b.Dirs) foreach (var e in new DirectoryInfo(d).EnumerateFileSystemInfos()) { try { if (e is DirectoryInfo di) di.Delete(true); else e.Delete(); } catch (Exception x) when (x is IOException or UnauthorizedAccessException) { /* 비우기는 조용히 넘김 */ } } return Task.CompletedTask; }, ct).ConfigureAwait(false);
            // The freed amount is measured by re-sizing afterwards, so skipped files reduce it.
            // Math.Max keeps it from going negative.
            if (ok && !_dryRun) { var after = b.Dirs.Sum(Size); freed += Math.Max(0, b.Bytes - after); _w("  " + b.Name + ": " + SpaceHelper.Size(Math.Max(0, b.Bytes - after)) + " 비움"); }
        }
        return freed;
    }

    /// <summary>재시작 예약 — 5분~24시간 안의 한 시각(숫자 지연시간 그대로 /t).</summary>
    public async Task<DateTime?> RestartScheduleAsync(string spec, string by, CancellationToken ct)
    {
        var now = _clock.Now;
        if (SpaceHelper.ParseRestart(spec, now) is not { } at) { _w("시각을 알아보지 못했습니다 (예: +30 = 30분 뒤, 18:30 = 오늘 18시 30분 · 5분~24시간 안)."); return null; }
        // Only one restart can be active at a time, since shutdown.exe rejects a second schedule.
        if (Active().Any(x => x.Kind == "restart")) { _w("이미 예약된 재시작이 있습니다. [되돌리기]로 취소한 뒤 다시 예약하세요."); return null; }
        // This delay is the value passed to /t below.
        var seconds = SpaceHelper.DelaySeconds(at, now);
        var ok = await Exec().RunAsync($"재시작 예약: {at:MM-dd HH:mm} ({seconds}초 뒤, 업데이트 적용) · 승인 {by}",
            async ct =>
            {
                // /d p:2:17 = 항목 2, 이유 코드 17(소프트웨어 설치 — 업데이트 적용).
                // 이미 예약된 재시작이 있으면 이 명령은 실패한다.
                var c = await Native.RunChangeAsync("shutdown.exe",
                    $"/r /t {seconds} /d p:2:17 /c \"Zennerix: {at:HH:mm} 에 업데이트 적용을 위해 다시 시작합니다. 작업을 저장해 두세요.\"",
                    Short, ct).ConfigureAwait(false);
                if (c != 0) throw new InvalidOperationException("재시작 예약 명령 종료 코드 " + c + " (이미 다른 재시작이 예약돼 있으면 실패함)");
            }, ct).ConfigureAwait(false);
        if (!ok) return null;
        // Target uses an invariant format that ExpireRestarts parses back with the same pattern.
        Record("restart", at.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture), "", $"재시작 예약 {at:MM-dd HH:mm}", by);
        _w($"{at:MM-dd HH:mm} 에 다시 시작하도록 예약했습니다. 그 시각에 열려 있는 프로그램은 닫히므로 미리 저장하세요. 취소: [되돌리기].");
        return at;
    }

    /// <summary>시각이 지난 재시작 예약은 "예약 시각 지남"으로 정리한다
    /// (true 면 호출자가 저장한다, dry-run 은 메모리에서만 정리).</summary>
    bool ExpireRestarts(SettingHelperState s)
    {
        var changed = false;
        foreach (var c in s.Changes.Where(c => c.Kind == "restart" && c.RevertedUtc is null))
            if (DateTime.TryParseExact(c.Target, "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var at)
                && at <= _clock.Now)
            {
                // Stamped with the scheduled time, so it leaves Active and a new restart can be
                // scheduled.
                c.RevertedUtc = at.ToUniversalTime();
                c.RevertedBy = "예약 시각 지남";
                changed = true;
            }
        return changed;
    }

    async Task<(bool Ok, string Msg)> RevertSpaceAsync(SettingChange ch, string by, CancellationToken ct)
    {
        switch (ch.Kind)
        {
            case "sense":
                const string key = @"Software\Microsoft\Windows\CurrentVersion\StorageSense\Parameters\StoragePolicy";
                // "-" becomes null (delete the value), 0 or 1 is restored, and anything else
                // becomes -1 and is refused.
                var prev = ch.Prev == "-" ? (int?)null : int.TryParse(ch.Prev, NumberStyles.Integer, CultureInfo.InvariantCulture, out var pv) && pv is 0 or 1 ? pv : -1;
                if (prev == -1) return (false, "이전 값 기록 형식 오류 (되돌리지 않음)");
                var ok = await Exec().RunAsync("저장소 센스 되돌리기 → " + ch.Prev + " · 승인 " + by, ct =>
                {
                    using var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(key, true)
                                  ?? throw new InvalidOperationException("레지스트리를 열지 못함");
                    if (prev is int v) k.SetValue("01", v, Microsoft.Win32.RegistryValueKind.DWord);
                    else k.DeleteValue("01", false);
                    return Task.CompletedTask;
                }, ct).ConfigureAwait(false);
                return (ok, "이전 값으로");
            case "move":
                // 옮긴 파일이 남아 있고 원래 자리가 비어 있을 때만 되돌린다.
                if (!File.Exists(ch.Target)) return (false, "옮긴 파일이 없습니다 (" + ch.Target + ") — 지웠거나 다른 곳으로 옮긴 경우");
                // Refuses rather than overwrite a file that now sits at the original path.
                if (File.Exists(ch.Prev)) return (false, "원래 자리에 같은 이름의 파일이 있어 덮어쓰지 않음 (" + ch.Prev + ")");
                var ok3 = await Exec().RunAsync($"큰 파일 되돌리기: {ch.Target} → {ch.Prev} · 승인 {by}",
                    ct => { Directory.CreateDirectory(Path.GetDirectoryName(ch.Prev)!); File.Move(ch.Target, ch.Prev); return Task.CompletedTask; }, ct).ConfigureAwait(false);
                return (ok3, "제자리로 옮김");
            case "restart":
                var ok2 = await Exec().RunAsync("재시작 예약 취소 (" + ch.Target + ") · 승인 " + by,
                    async ct => { var c = await Native.RunChangeAsync("shutdown.exe", "/a", Short, ct).ConfigureAwait(false); if (c is not 0 and not 1116) throw new InvalidOperationException("예약 취소 명령 종료 코드 " + c); }, ct).ConfigureAwait(false);
                return (ok2, "예약 취소");
        }
        return (false, "알 수 없는 기록");
    }
}
