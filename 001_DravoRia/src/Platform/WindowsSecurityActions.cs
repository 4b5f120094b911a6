/*
 * Runs and reverts Windows defensive actions (Defender quick scan, network isolation, IP blocking,
 * killing a process and blocking its executable) and registry or command hardening steps. Make
 * validates a kind and argument into a SecAction with a random ID. RunAsync and HardenAsync then
 * apply the change through the change executor and record what is needed to undo it in a JSON file
 * keyed by that ID. RevertAsync and UnhardenAsync read that record back, apply the reversal, and
 * remove the record only after every step has succeeded. All undo-file access is serialized by one
 * static lock.
 */
using System.ComponentModel;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Zennerix.Core.AI;
using Zennerix.Core.Safety;

namespace DravoRia.Platform;

/// <summary>
/// 보안 사건의 방어 조치(백신 검사·네트워크 격리·IP 차단·프로세스 종료)와 예방 강화를 Windows 에서 실행하고 되돌린다.
/// 모든 변경은 변경 실행기(기록·모의 실행)를 지나고, 되돌리는 데 필요한 값(방화벽 규칙 이름·바꾸기 전 레지스트리 값·
/// 감사 설정)은 되돌리기 파일(Logs\ai_undo.json)에 조치 ID 로 남긴다.
/// </summary>
public sealed class WindowsSecurityActions : ISecurityActionRunner
{
    /// <summary>
    /// Every system change is passed to this executor as a lambda receiving a cancellation token;
    /// its bool result becomes the Ok of the returned tuple, and an exception thrown inside the
    /// lambda yields false.
    /// </summary>
    private readonly IChangeExecutor _exec;
    /// <summary>
    /// Path of the JSON undo file, a dictionary from action or hardening ID to the firewall rules,
    /// registry values and audit setting needed to reverse it.
    /// </summary>
    private readonly string _undoFile;
    /// <summary>
    /// Timeout for netsh, net and auditpol calls made through Run.
    /// </summary>
    private static readonly TimeSpan Short = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Longer timeout used only for the Defender scan, which can run far longer than a single
    /// firewall or registry command.
    /// </summary>
    private static readonly TimeSpan Scan = TimeSpan.FromMinutes(60);

    /// <summary>Windows 가 돌아가는 데 꼭 필요한 프로세스 — 종료 조치 대상이 될 수 없다.</summary>
    private static readonly string[] Protected =
    [
        "system", "smss", "csrss", "wininit", "winlogon", "services", "lsass", "lsaiso", "svchost", "fontdrvhost",
        "dwm", "explorer", "msmpeng", "nissrv", "securityhealthservice", "dravoria",
    ];

    public WindowsSecurityActions(IChangeExecutor exec, string undoFile)
    { _exec = exec; _undoFile = undoFile; }

    /// <summary>
    /// Checked with File.Exists before scanning or updating signatures, so a missing Defender tool
    /// gives a plain failure message instead of a failed process start.
    /// </summary>
    private static string Mp => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Windows Defender", "MpCmdRun.exe");

    /// <summary>
    /// 제안 하나를 조치로 만든다. 종류: av-scan(백신 빠른 검사), isolate(네트워크 격리, arg = 통신을 남길 서버 IPv4 또는 빈 값),
    /// block-ip(arg = 막을 IP), kill-process(arg = 프로세스 이름). 모르는 종류·잘못된 값은 ArgumentException.
    /// </summary>
    public static SecAction Make(string kind, string arg)
    {
        // A null argument becomes an empty string, which for isolate means no server is allowed
        // through.
        arg = (arg ?? "").Trim();
        // The ID is the kind plus 8 lowercase hex digits from 4 random bytes, e.g.
        // "block-ip-3fa09c1e". It keys the undo record and is embedded in every firewall rule
        // name, so different actions never share rules.
        var id = kind + "-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant();
        switch (kind)
        {
            case "av-scan":
                return SecAction.Create(id, "백신 빠른 검사 (Defender)", kind, "", "되돌릴 것 없음 (검사만 함)", critical: false);
            case "isolate":
                // 서버 주소가 IPv4 가 아니면 여기서 ArgumentException — 격리 중 서버까지 끊기지 않게.
                NetRanges.BlockAllExcept(arg);
                return SecAction.Create(id, arg.Length > 0 ? $"네트워크 격리 (서버 {arg} 만 허용)" : "네트워크 격리 (모든 통신 차단)",
                    kind, arg, "네트워크 격리 풀기");
            case "block-ip":
                if (!IPAddress.TryParse(arg, out var ip) || IPAddress.IsLoopback(ip) || ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any))
                    throw new ArgumentException("차단할 IP 주소가 올바르지 않음: " + arg, nameof(arg));
                return SecAction.Create(id, "IP 차단 " + ip, kind, ip.ToString(), "IP 차단 풀기");
            case "kill-process":
                var name = ProcessName(arg);
                return SecAction.Create(id, "프로세스 종료·차단 " + name + ".exe", kind, name, "프로그램 차단 풀기 (종료된 프로그램은 다시 실행해야 함)");
            default:
                throw new ArgumentException("알 수 없는 조치 종류: " + kind, nameof(kind));
        }
    }

    /// <summary>프로세스 이름(확장자 뺀 것). 경로·빈 값·Windows 핵심 프로세스는 ArgumentException.</summary>
    private static string ProcessName(string arg)
    {
        // A trailing ".exe" is removed case-insensitively, so "Evil.EXE" becomes "Evil", matching
        // what GetProcessesByName expects.
        var name = arg.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? arg[..^4] : arg;
        // The name must be 1 to 100 characters, start with a word character, and contain only word
        // characters, spaces, dots and hyphens. Slashes, backslashes, quotes and ".." are
        // therefore all refused, which rules out paths.
        if (!Regex.IsMatch(name, @"^[\w][\w .\-]{0,99}$") || name.Contains(".."))
            throw new ArgumentException("프로세스 이름이 올바르지 않음: " + arg, nameof(arg));
        // The comparison is done in lower case, so "LSASS.exe" becomes "LSASS", then "lsass", and
        // is refused.
        if (Protected.Contains(name.ToLowerInvariant()))
            throw new ArgumentException("Windows 핵심 프로세스는 종료하지 않음: " + arg, nameof(arg));
        return name;
    }

    /// <summary>
    /// Rule names carry the action ID and a direction or program suffix, so RevertAsync can delete
    /// exactly these rules by name.
    /// </summary>
    private static string RuleName(SecAction a, string dir) => $"Zennerix 보안 {a.Id} {dir}";

    public async Task<(bool Ok, string Msg)> RunAsync(SecAction a)
    {
        switch (a.Kind)
        {
            case "av-scan":
            {
                // Returns before the executor runs, so nothing is recorded for a missing tool.
                if (!File.Exists(Mp)) return (false, "Defender 명령줄 도구(MpCmdRun.exe)가 없음 (타사 백신이면 그 백신으로 검사)");
                var threat = false;
                var ok = await _exec.RunAsync("보안 조치: " + a.Title, async c =>
                {
                    // Exit code 2 is treated as a handled threat and counts as success; any other
                    // nonzero code throws so the executor reports failure.
                    var code = await Native.RunChangeAsync(Mp, "-Scan -ScanType 1", Scan, c).ConfigureAwait(false);
                    // 2 = 위협을 찾아 Defender 가 처리함.
                    if (code == 2) { threat = true; return; }
                    if (code != 0) throw new InvalidOperationException($"종료 코드 {code}");
                }).ConfigureAwait(false);
                return ok ? (true, threat ? "위협을 찾아 Defender 가 격리함" : "검사 끝 (위협 없음)") : (false, "검사하지 못함 (change_log.csv 참고)");
            }
            case "isolate":
            {
                // The address list is recomputed from Target, which also revalidates a SecAction
                // that did not come from Make.
                var remote = NetRanges.BlockAllExcept(a.Target);
                var rules = new List<string> { RuleName(a, "out"), RuleName(a, "in") };
                var ok = await _exec.RunAsync($"보안 조치: {a.Title} (방화벽 규칙 {rules.Count}개)", async c =>
                {
                    await Netsh($"advfirewall firewall add rule name=\"{rules[0]}\" dir=out action=block remoteip={remote}", c).ConfigureAwait(false);
                    await Netsh($"advfirewall firewall add rule name=\"{rules[1]}\" dir=in action=block remoteip={remote}", c).ConfigureAwait(false);
                    // The undo record is written only after both netsh rules have been added; a
                    // failure before this point leaves no record for RevertAsync.
                    Remember(a.Id, new Undo { Kind = a.Kind, Rules = rules });
                }).ConfigureAwait(false);
                return ok ? (true, "격리함" + (a.Target.Length > 0 ? $" (서버 {a.Target} 통신은 유지)" : "")) : (false, "격리하지 못함");
            }
            case "block-ip":
            {
                var rules = new List<string> { RuleName(a, "out"), RuleName(a, "in") };
                var ok = await _exec.RunAsync("보안 조치: " + a.Title, async c =>
                {
                    await Netsh($"advfirewall firewall add rule name=\"{rules[0]}\" dir=out action=block remoteip={a.Target}", c).ConfigureAwait(false);
                    await Netsh($"advfirewall firewall add rule name=\"{rules[1]}\" dir=in action=block remoteip={a.Target}", c).ConfigureAwait(false);
                    Remember(a.Id, new Undo { Kind = a.Kind, Rules = rules });
                }).ConfigureAwait(false);
                return ok ? (true, a.Target + " 차단함") : (false, "차단하지 못함");
            }
            case "kill-process":
            {
                // The name is validated again so a protected process can never be killed, even if
                // Target was set outside Make.
                var name = ProcessName(a.Target);
                var killed = 0;
                // Case-insensitive set, so several running copies of the same executable produce
                // only one firewall rule.
                var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var ok = await _exec.RunAsync("보안 조치: " + a.Title, async c =>
                {
                    foreach (var p in System.Diagnostics.Process.GetProcessesByName(name))
                        using (p)
                        {
                            // Reading MainModule can throw for processes we cannot inspect; the
                            // path is then skipped, but killing is still attempted.
                            try { if (p.MainModule?.FileName is { Length: > 0 } f) paths.Add(f); }
                            catch (Exception e) when (e is Win32Exception or InvalidOperationException or NotSupportedException) { }
                            // Failures to kill are ignored individually, so killed counts only
                            // processes that were actually ended.
                            try { p.Kill(); killed++; }
                            catch (Exception e) when (e is Win32Exception or InvalidOperationException) { }
                        }
                    // 다시 실행돼도 밖으로 통신하지 못하게 그 실행 파일의 통신을 막는다.
                    var rules = new List<string>();
                    int n = 0;
                    foreach (var f in paths)
                    {
                        // The counter is pre-incremented, so the rules are named prog1, prog2 and
                        // so on.
                        var rule = RuleName(a, "prog" + ++n);
                        await Netsh($"advfirewall firewall add rule name=\"{rule}\" dir=out action=block program=\"{f}\"", c).ConfigureAwait(false);
                        rules.Add(rule);
                    }
                    // The action fails only when nothing was killed and no rule was added. Killing
                    // one process with an unreadable path, or blocking a path whose process could
                    // not be killed, still counts as success.
                    if (killed == 0 && rules.Count == 0) throw new InvalidOperationException("실행 중인 " + name + ".exe 를 찾지 못함");
                    // A record is saved even with an empty rule list, so reverting a kill that
                    // added no rules finds the record and just clears it.
                    Remember(a.Id, new Undo { Kind = a.Kind, Rules = rules });
                }).ConfigureAwait(false);
                return ok ? (true, $"{name}.exe {killed}개 종료, 실행 파일 {paths.Count}개 통신 차단") : (false, "종료하지 못함");
            }
        }
        return (false, "알 수 없는 조치 종류: " + a.Kind);
    }

    public async Task<(bool Ok, string Msg)> RevertAsync(SecAction a)
    {
        if (a.Kind == "av-scan") return (true, "되돌릴 것 없음");
        var undo = Load();
        // A missing record returns failure without calling the executor, so a second revert of the
        // same action changes nothing.
        if (!undo.TryGetValue(a.Id, out var u)) return (false, "되돌리기 기록이 없음 (실행되지 않았거나 이미 되돌림)");
        var ok = await _exec.RunAsync($"보안 조치 되돌리기: {a.RevertTitle} ({a.Title})", async c =>
        {
            foreach (var rule in u.Rules)
                await Netsh($"advfirewall firewall delete rule name=\"{rule}\"", c).ConfigureAwait(false);
            // Runs only after every delete succeeded; if a netsh delete throws, the record stays
            // so the revert can be retried.
            Forget(a.Id);
        }).ConfigureAwait(false);
        return ok ? (true, "되돌림") : (false, "되돌리지 못함 (change_log.csv 참고)");
    }

    /// <summary>예방 강화 하나 — 레지스트리 DWORD 값을 바꾸고(바꾸기 전 값 보관), 명령이 있으면 그것도 실행한다.</summary>
    public async Task<(bool Ok, string Msg)> HardenAsync(Hardening h)
    {
        var undo = new Undo { Kind = "harden" };
        var ok = await _exec.RunAsync($"보안 강화: {h.Title} ({h.Id})", async c =>
        {
            foreach (var e in h.Edits)
            {
                // The previous value is read before writing. It is null when the key or value is
                // missing or is not a DWORD, and null later means "delete on revert".
                undo.Values.Add(new RegValue(e.Key, e.Name, ReadDword(e.Key, e.Name)));
                WriteDword(e.Key, e.Name, e.Value);
            }
            // 바꾼 값은 뒤의 명령이 실패해도 되돌릴 수 있게 먼저 남긴다 — 이미 강화된 상태에서 다시 하면 처음 값을 지키려고 덮지 않는다.
            bool first = !Load().ContainsKey(h.Id);
            // Saved before the command runs, so registry edits can still be undone if the command
            // throws.
            if (first && undo.Values.Count > 0) Remember(h.Id, undo);
            switch (h.Command)
            {
                case null: break;
                case "guest-off":
                    await Run("net.exe", "user guest /active:no", c).ConfigureAwait(false);
                    break;
                case "defender-signature":
                    if (!File.Exists(Mp)) throw new InvalidOperationException("Defender 명령줄 도구(MpCmdRun.exe)가 없음");
                    await Run(Mp, "-SignatureUpdate", c).ConfigureAwait(false);
                    break;
                case "audit-proc":
                    var before = await Native.RunReadOnlyAsync("auditpol.exe", $"/get /subcategory:{SecurityPostureScore.ProcessCreationGuid} /r", c).ConfigureAwait(false);
                    // May be null when the auditpol output cannot be parsed; UnhardenAsync then
                    // leaves audit policy alone.
                    undo.Audit = AuditSetting(before.Text);
                    await Run("auditpol.exe", $"/set /subcategory:{SecurityPostureScore.ProcessCreationGuid} /success:enable", c).ConfigureAwait(false);
                    break;
                default:
                    throw new InvalidOperationException("알 수 없는 강화 명령: " + h.Command);
            }
            // 명령까지 마쳤으면 그 이전 설정(감사)도 함께 남긴다.
            if (first) Remember(h.Id, undo);
        }).ConfigureAwait(false);
        return ok ? (true, h.Title) : (false, h.Title + " — 적용하지 못함 (관리자 권한 필요할 수 있음, change_log.csv 참고)");
    }

    /// <summary>예방 강화 되돌리기 — 보관한 이전 값(없던 값은 지움)과 이전 감사 설정으로.</summary>
    public async Task<(bool Ok, string Msg)> UnhardenAsync(Hardening h)
    {
        // A signature update with no registry edits has nothing to reverse, so it reports success
        // without needing a record.
        if (h.Command == "defender-signature" && h.Edits.Count == 0) return (true, h.RevertTitle ?? "되돌릴 것 없음");
        if (!Load().TryGetValue(h.Id, out var u)) return (false, "되돌리기 기록이 없음 (이 PC 에서 강화하지 않았거나 이미 되돌림)");
        var ok = await _exec.RunAsync($"보안 강화 되돌리기: {h.Title} ({h.RevertTitle})", async c =>
        {
            foreach (var v in u.Values)
            {
                // A value that existed before is restored; a value that did not exist, or was not
                // a DWORD, is deleted.
                if (v.Old is int old) WriteDword(v.Key, v.Name, old);
                else DeleteValue(v.Key, v.Name);
            }
            // Re-enables the guest account on revert; its state before hardening is not recorded.
            if (h.Command == "guest-off") await Run("net.exe", "user guest /active:yes", c).ConfigureAwait(false);
            if (h.Command == "audit-proc" && u.Audit is { } prev)
            {
                // Matches both English and Korean auditpol wording. "Success and Failure" enables
                // both; "No Auditing" disables both.
                bool success = prev.Contains("Success", StringComparison.OrdinalIgnoreCase) || prev.Contains("성공", StringComparison.Ordinal);
                bool failure = prev.Contains("Failure", StringComparison.OrdinalIgnoreCase) || prev.Contains("실패", StringComparison.Ordinal);
                await Run("auditpol.exe", $"/set /subcategory:{SecurityPostureScore.ProcessCreationGuid} /success:{(success ? "enable" : "disable")} /failure:{(failure ? "enable" : "disable")}", c).ConfigureAwait(false);
            }
            // Removed only after every registry, net and auditpol step has succeeded.
            Forget(h.Id);
        }).ConfigureAwait(false);
        return ok ? (true, h.Title + " 되돌림") : (false, h.Title + " — 되돌리지 못함 (change_log.csv 참고)");
    }

    /// <summary>auditpol /r (CSV) 의 '포함 설정' 칸. 못 읽으면 null(되돌릴 때 감사 설정은 건드리지 않음).</summary>
    private static string? AuditSetting(string csv)
    {
        var lines = csv.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        if (lines.Count < 2) return null;
        var cells = lines[1].Split(',');
        return cells.Length >= 5 ? cells[4].Trim() : null;
    }

    private static async Task Netsh(string args, CancellationToken ct) => await Run("netsh.exe", args, ct).ConfigureAwait(false);

    private static async Task Run(string exe, string args, CancellationToken ct)
    {
        var code = await Native.RunChangeAsync(exe, args, Short, ct).ConfigureAwait(false);
        // A nonzero exit becomes an exception naming the executable, which the executor turns into
        // a failed change.
        if (code != 0) throw new InvalidOperationException($"{Path.GetFileName(exe)} 종료 코드 {code}");
    }

    private static int? ReadDword(string key, string name)
    {
        using var k = Registry.LocalMachine.OpenSubKey(key);
        // The registry API returns int only for a REG_DWORD value, so other value types read as
        // null, just like a missing value.
        return k?.GetValue(name) is int v ? v : null;
    }

    private static void WriteDword(string key, string name, int value)
    {
        // CreateSubKey creates any missing keys along the path before the value is written.
        using var k = Registry.LocalMachine.CreateSubKey(key, writable: true) ?? throw new InvalidOperationException("레지스트리를 열지 못함: " + key);
        k.SetValue(name, value, RegistryValueKind.DWord);
    }

    private static void DeleteValue(string key, string name)
    {
        using var k = Registry.LocalMachine.OpenSubKey(key, writable: true);
        // A missing key or value is ignored, so deleting a value that is already gone does not
        // fail.
        k?.DeleteValue(name, throwOnMissingValue: false);
    }

    // ----- 되돌리기 파일 -----

    private sealed record RegValue(string Key, string Name, int? Old);

    /// <summary>
    /// Firewall actions fill Rules, and hardening fills Values and possibly Audit; Kind tells the
    /// two apart in the file.
    /// </summary>
    private sealed class Undo
    {
        public string Kind { get; set; } = "";
        public List<string> Rules { get; set; } = [];
        public List<RegValue> Values { get; set; } = [];
        public string? Audit { get; set; }
    }

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    /// <summary>
    /// Static, so every instance shares one lock even when instances use different undo files.
    /// </summary>
    private static readonly object Gate = new();

    private Dictionary<string, Undo> Load()
    {
        lock (Gate)
        {
            try
            {
                // A missing file or a literal JSON null both yield an empty dictionary.
                return File.Exists(_undoFile)
                    ? JsonSerializer.Deserialize<Dictionary<string, Undo>>(File.ReadAllText(_undoFile), Json) ?? new()
                    : new();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return new(); }
        }
    }

    /// <summary>
    /// Read-modify-write of the whole file under the lock; Load's nested lock on the same object is
    /// allowed because Monitor locks are reentrant.
    /// </summary>
    private void Remember(string id, Undo u)
    {
        lock (Gate)
        {
            var all = Load();
            all[id] = u;
            // GetFullPath ensures a relative file name still has a directory to create.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_undoFile))!);
            // Written as UTF-8 without a byte-order mark.
            File.WriteAllText(_undoFile, JsonSerializer.Serialize(all, Json), new UTF8Encoding(false));
        }
    }

    private void Forget(string id)
    {
        lock (Gate)
        {
            var all = Load();
            // An ID that is not present leaves the file unwritten.
            if (!all.Remove(id)) return;
            File.WriteAllText(_undoFile, JsonSerializer.Serialize(all, Json), new UTF8Encoding(false));
        }
    }
}
