/*
 * Carries out each repair step of a plan on Windows and returns a short Korean outcome string that
 * callers show as the result. Most steps go through the injected change executor's RunAsync, which
 * receives the step's description and a delegate and gives back a success flag; inside a delegate,
 * throwing InvalidOperationException is how a bad exit code is reported. Skipped or informational
 * steps are recorded with Note instead. Service-touching steps share StopServicesAsync and
 * StartServices, with restarts placed in finally blocks. ServiceRepairAsync relies on MissingFile,
 * ServicePath, UpdatedOrMicrosoft and IsUnderWindows to decide whether a failing service may be
 * disabled.
 */
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Management;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using Zennerix.Core.Diagnostics;
using Zennerix.Core.Planning;
using Zennerix.Core.Safety;
using Microsoft.Win32;

namespace DravoRia.Platform;

/// <summary>
/// 계획의 조치를 실제 Windows 동작으로 옮긴다. 조치마다 변경 실행기(IChangeExecutor)로
/// 실행·기록하고 결과 문장을 돌려준다. 레지스트리는 .NET으로 직접, chkdsk·sfc·DISM 같은
/// 기존 도구는 종료 코드로 확인한다.
/// </summary>
public sealed class WindowsFixActions : IFixActions
{
    /// <summary>
    /// Content written by HostsRestoreAsync: CRLF line endings, and every line starts with '#', so
    /// the resulting hosts file has no active name mappings.
    /// </summary>
    public const string DefaultHosts =
        "# Copyright (c) 1993-2009 Microsoft Corp.\r\n"
        + "#\r\n"
        + "# This is a sample HOSTS file used by Microsoft TCP/IP for Windows.\r\n"
        + "#\r\n"
        + "# localhost name resolution is handled within DNS itself.\r\n"
        + "#\t127.0.0.1       localhost\r\n"
        + "#\t::1             localhost\r\n";
    private readonly IChangeExecutor _exec;
    private readonly ISystemState _state;
    private readonly AgentPaths _paths;
    private readonly TempCleaner _cleaner;
    private const string SvcRoot = @"SYSTEM\CurrentControlSet\Services";
    /// <summary>
    /// Time limits handed to Native.RunChangeAsync: Short (5 minutes) for quick commands such as
    /// netsh, ipconfig and w32tm, Long (90 minutes) for scans and repairs such as chkdsk, DISM,
    /// SFC, Defender and the Office repair.
    /// </summary>
    private static readonly TimeSpan Short = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan Long = TimeSpan.FromMinutes(90);

    public WindowsFixActions(IChangeExecutor exec, ISystemState state, AgentPaths paths,
        TempCleaner cleaner)
    { _exec = exec; _state = state; _paths = paths; _cleaner = cleaner; }

    /// <summary>
    /// Only the update-cache step affects the outcome; the two temp-folder cleanups run first and
    /// their results are not checked.
    /// </summary>
    public async Task<string> CleanupAsync(CancellationToken ct)
    {
        var ok = true;
        var skippedCache = false;
        var temp = Environment.GetEnvironmentVariable("TEMP");        // 관리자로 도니까 그 관리자의 TEMP
        if (!string.IsNullOrEmpty(temp))
            await _cleaner.RemoveOldFilesAsync(temp, 1, ct).ConfigureAwait(false);
        await _cleaner.RemoveOldFilesAsync(Path.Combine(_paths.WindowsDir, "Temp"), 1, ct)
                      .ConfigureAwait(false);
        // When the cache is skipped, ok stays true, so the result is the "success, cache skipped"
        // variant rather than a failure.
        if (_state.UpdateBusy())
        {
            // 업데이트가 쓰는 중이면 캐시는 만지지 않는다(받는 중인 파일 위에 지우면 실패로 남음)
            _exec.Note("업데이트 캐시 삭제", "건너뜀: 업데이트 설치 중");
            skippedCache = true;
        }
        else
        {
            var download = Path.Combine(_paths.WindowsDir, "SoftwareDistribution", "Download");
            // ok &= keeps a failure sticky; with a single executor step here, ok simply becomes
            // that step's result.
            ok &= await _exec.RunAsync("Windows 업데이트 다운로드 캐시 삭제", async c =>
            {
                try
                {
                    // wuauserv and bits are stopped first so they release files in the Download
                    // folder; each delete failure (locked or denied file) is swallowed, so
                    // leftover files do not fail the step. The finally restarts them in reverse
                    // order even if stopping throws or is cancelled.
                    await StopServicesAsync(["wuauserv", "bits"], c).ConfigureAwait(false);
                    if (Directory.Exists(download))
                        foreach (var f in SafePaths.EnumerateFilesNoLinks(download))
                            try { f.Delete(); }
                            catch (IOException) { } catch (UnauthorizedAccessException) { }
                }
                finally { StartServices(["bits", "wuauserv"]); }
            }, ct).ConfigureAwait(false);
        }
        if (!ok) return "일부 실패";
        return skippedCache ? "성공 (업데이트 캐시는 업데이트 설치 중이라 건너뜀)" : "성공";
    }

    /// <summary>
    /// Runs two executor steps, definition update then quick scan; a failed update does not prevent
    /// the scan from running.
    /// </summary>
    public async Task<string> DefenderScanAsync(CancellationToken ct)
    {
        var mp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                              "Windows Defender", "MpCmdRun.exe");
        // A missing MpCmdRun.exe under Program Files\Windows Defender means Defender is
        // unavailable, so the whole action is skipped without touching the executor.
        if (!File.Exists(mp)) return "건너뜀: Defender 사용 불가 (타사 백신)";
        // Defender가 설치돼 있어도 실시간 보호가 꺼져 있으면(타사 백신 사용 중)
        // 정의 갱신·검사는 전부 오류로 끝난다. 처음부터 '지원하지 않음'으로 둔다.
        if (!DefenderIsActive()) return "건너뜀: Defender 실시간 보호가 꺼져 있음 (타사 백신 사용 중이면 그 백신으로 검사하세요)";
        var definitions = await _exec.RunAsync("백신 정의 업데이트", async c =>
        {
            var code = await Native.RunChangeAsync(mp, "-SignatureUpdate", Short, c)
                                   .ConfigureAwait(false);
            if (code != 0) throw new InvalidOperationException($"종료 코드 {code}");
        }, ct).ConfigureAwait(false);
        var threat = false;
        // Exit code 2 from the scan is taken as "threat found" and is not a failure; the captured
        // flag is set inside the delegate and read after RunAsync returns.
        var quick = await _exec.RunAsync("빠른 검사 (5~15분, 발견된 위협은 Defender가 격리)", async c =>
        {
            var code = await Native.RunChangeAsync(mp, "-Scan -ScanType 1", Long, c)
                                   .ConfigureAwait(false);
            if (code == 2) { threat = true; return; }
            if (code != 0) throw new InvalidOperationException($"종료 코드 {code}");
        }, ct).ConfigureAwait(false);
        // The threat message takes priority, so it is returned even when the definition update
        // failed.
        if (threat) return "위협 발견 (Windows 보안 > 보호 기록 확인)";   // 부분 성공으로 처리
        return definitions && quick ? "성공" : "일부 실패";
    }

    /// <summary>
    /// Queries WMI for the real-time protection flag; a missing namespace or class raises
    /// ManagementException and yields false. If several objects are returned, the last one decides,
    /// and a non-bool value counts as off.
    /// </summary>
    private static bool DefenderIsActive()
    {
        var result = false;
        try
        {
            using var s = new ManagementObjectSearcher(@"root\Microsoft\Windows\Defender",
                "SELECT RealTimeProtectionEnabled FROM MSFT_MpComputerStatus");
            foreach (ManagementObject o in s.Get())
            using (o)
                result = o["RealTimeProtectionEnabled"] is bool b && b;   // 없으면 거짓
        }
        catch (ManagementException) { }   // 없으면 거짓
        return result;
    }

    /// <summary>
    /// Result precedence: the first problem found stays in result, because every later branch only
    /// overwrites while result is still the plain "성공". Example: if C: chkdsk returns a non-zero
    /// code, result becomes the "error found" message, and a later failure on D: or of the
    /// optimization step leaves it unchanged.
    /// </summary>
    public async Task<string> DiskScanAsync(CancellationToken ct)
    {
        var drive = _paths.SystemDrive;                                   // 예: C:
        var result = "성공";
        var chk = 0;
        // 온라인 검사(/scan)는 잠긴 드라이브에서도 됩니다(수 분). 오류가 발견되면 재부팅 때
        // 복구(chkdsk /f)를 제안합니다 — 조치 자신이 예약하지는 않습니다.
        var ok = await _exec.RunAsync("디스크 온라인 검사 (chkdsk " + drive + " /scan)", async c =>
        {
            // A non-zero chkdsk code does not throw, so the executor step succeeds and the code is
            // interpreted afterwards as "errors found".
            chk = await Native.RunChangeAsync("chkdsk.exe", drive + " /scan", Long, c)
                              .ConfigureAwait(false);
        }, ct).ConfigureAwait(false);
        if (!ok) result = "일부 실패";
        else if (chk != 0) result = "오류 발견: 재부팅 복구(chkdsk /f)는 관리자가 직접 예약하세요";
        // TRIM/조각 모음은 배터리 기준(20%)을 지킨다 — 배터리가 모자라면 실행하지 않음.
        // 시스템 드라이브가 아닌 로컬 디스크(최대 5개)도 온라인 검사.
        foreach (var d in DriveInfo.GetDrives().Where(d =>
            d.IsReady && d.DriveFormat == "NTFS"
            && d.DriveType is DriveType.Fixed or DriveType.Removable
            && !string.Equals(d.Name.TrimEnd('\\'), drive.TrimEnd('\\'),
                              StringComparison.OrdinalIgnoreCase)).Take(5))
        {
            // "D:\" becomes "D:", the form chkdsk expects before /scan.
            var letter = d.Name.TrimEnd('\\');
            var oc = 0;
            var ok2 = await _exec.RunAsync("디스크 온라인 검사 (chkdsk " + letter + " /scan)", async c =>
            {
                oc = await Native.RunChangeAsync("chkdsk.exe", letter + " /scan", Long, c)
                                 .ConfigureAwait(false);
            }, ct).ConfigureAwait(false);
            if (!ok2) { if (result == "성공") result = "일부 실패"; }
            else if (oc != 0 && result == "성공")
                result = $"오류 발견({letter}): 그 드라이브의 중요한 파일을 다른 곳에 복사하고, 복구(chkdsk {letter} /f)는 관리자가 직접 하세요";
        }
        // PowerOk(20) gates defrag /O, which the OS applies as TRIM on SSDs or defragmentation on
        // HDDs; when it is false, the skip is only noted and adjusts a plain success message.
        if (_state.PowerOk(20))
        {
            var opt = await _exec.RunAsync("드라이브 최적화 (SSD TRIM / HDD 조각 모음, " + drive + ")",
                async c =>
                {
                    var code = await Native.RunChangeAsync("defrag.exe", drive + " /O", Long, c)
                                           .ConfigureAwait(false);
                    if (code != 0) throw new InvalidOperationException($"종료 코드 {code}");
                }, ct).ConfigureAwait(false);
            if (!opt && result == "성공") result = "일부 실패";
        }
        else
        {
            _exec.Note("드라이브 최적화", "건너뜀: 배터리 부족 (" + _state.PowerDescription()
                       + ", 기준 20% 이상 또는 충전기 연결)");
            if (result == "성공") result = "성공 (드라이브 최적화는 배터리 부족으로 건너뜀)";
        }
        return result;
    }

    public async Task<string> FirewallOnAsync(CancellationToken ct)
    {
        // netsh advfirewall turns on the domain, private and public profiles in one command; any
        // non-zero exit is a failure.
        var ok = await _exec.RunAsync("Windows 방화벽 켜기 (도메인·개인·공용)", async c =>
        {
            var code = await Native.RunChangeAsync("netsh.exe", "advfirewall set allprofiles state on",
                                                   Short, c).ConfigureAwait(false);
            if (code != 0) throw new InvalidOperationException($"종료 코드 {code}");
        }, ct).ConfigureAwait(false);
        return ok ? "성공" : "실패";
    }

    public async Task<string> SystemRepairAsync(CancellationToken ct)
    {
        // DISM runs first so SFC can draw on a repaired component store; SFC still runs when DISM
        // fails, and the overall result needs both.
        var dism = await _exec.RunAsync("DISM 구성요소 복구 (RestoreHealth)", async c =>
        {
            var code = await Native.RunChangeAsync("dism.exe",
                "/Online /Cleanup-Image /RestoreHealth", Long, c).ConfigureAwait(false);
            if (code != 0) throw new InvalidOperationException($"DISM 종료 코드 {code} (인터넷 연결 확인)");
        }, ct).ConfigureAwait(false);
        var sfc = await _exec.RunAsync("SFC 시스템 파일 검사·복구", async c =>
        {
            var code = await Native.RunChangeAsync("sfc.exe", "/scannow", Long, c)
                                   .ConfigureAwait(false);
            // SFC exit code 1 is accepted as well as 0; any other code fails the step.
            if (code != 0 && code != 1) throw new InvalidOperationException($"SFC 종료 코드 {code}");
        }, ct).ConfigureAwait(false);
        return dism && sfc ? "성공 (복구한 파일이 있으면 재부팅 후 적용)" : "일부 실패";
    }

    public async Task<string> ResetWindowsUpdateAsync(CancellationToken ct)
    {
        var folders = new[]
        {
            Path.Combine(_paths.WindowsDir, "SoftwareDistribution"),
            Path.Combine(_paths.WindowsDir, "System32", "catroot2"),
        };
        // Single executor step: stop services, confirm the stop, rename folders, restart. For
        // example, C:\Windows\SoftwareDistribution becomes C:\Windows\SoftwareDistribution.bak.
        var ok = await _exec.RunAsync("업데이트 서비스 중지 → 캐시 폴더 이름 변경(.bak) → 서비스 시작",
            async c =>
            {
                string[] svcs = ["wuauserv", "bits", "cryptsvc"];
                // The services restart in the finally, in reverse stop order, so they come back
                // even when the stop, the check or a move throws or is cancelled.
                try
                {
                    await StopServicesAsync(svcs, c).ConfigureAwait(false);
                    // StopServicesAsync swallows wait timeouts, so the stop is checked here;
                    // renaming while Windows Update still runs is never attempted.
                    using (var wu = new ServiceController("wuauserv"))
                        if (wu.Status != ServiceControllerStatus.Stopped)
                            throw new InvalidOperationException("Windows Update 서비스가 멈추지 않았습니다");
                    foreach (var f in folders)
                    {
                        var bak = f + ".bak";
                        // An older .bak is deleted first because Directory.Move fails when the
                        // destination already exists; a folder that does not exist is simply not
                        // renamed.
                        if (Directory.Exists(bak)) Directory.Delete(bak, recursive: true);
                        if (Directory.Exists(f)) Directory.Move(f, bak);
                    }
                }
                finally { StartServices(["cryptsvc", "bits", "wuauserv"]); }
            }, ct).ConfigureAwait(false);
        return ok ? "성공 (재부팅 후 업데이트 확인)" : "실패 (서비스는 다시 시작함)";
    }

    /// <summary>
    /// Reads recent Service Control Manager errors, picks services that failed repeatedly, and
    /// handles up to ten of them. Per service it either notes them, disables them when their binary
    /// is gone, or starts them when automatic yet stopped; six counters feed the summary.
    /// </summary>
    public async Task<string> ServiceRepairAsync(CancellationToken ct)
    {
        var found = new List<SysErr>();
        // 7 days in milliseconds (604800000), the unit timediff uses in the event XPath filter;
        // Level 1 and 2 are critical and error.
        var week = (long)TimeSpan.FromDays(7).TotalMilliseconds;
        var query = new EventLogQuery("System", PathType.LogName,
            "*[System[Provider[@Name='Service Control Manager'] and "
          + $"(Level=1 or Level=2) and TimeCreated[timediff(@SystemTime) <= {week}]]]")
            { ReverseDirection = true };
        using (var reader = new EventLogReader(query))
        {
            // ReverseDirection reads newest first, and the loop stops after 2000 records. The
            // first event property is stored as the name the triage groups on, and a missing
            // timestamp falls back to now.
            for (var rec = reader.ReadEvent(); rec is not null && found.Count < 2000;
                 rec = reader.ReadEvent())
                using (rec)
                    found.Add(new SysErr(rec.ProviderName ?? "", rec.Id,
                        rec.TimeCreated ?? DateTime.Now,
                        rec.Properties.Count > 0 ? rec.Properties[0].Value?.ToString() ?? "" : ""));
        }
        // 서비스 이름이 같은 것끼리 묶어 7일 동안 3번 이상 실패한 서비스만 본다.
        var repeat = SystemErrorTriage.RepeatServices(found);
        if (repeat.Count == 0) return "건너뜀: 최근 7일 동안 3번 이상 실패한 서비스가 없음 (이미 정상)";
        // Device drivers are merged into the same array so a failing driver name is still found,
        // and it is then recognised by reference in drivers.Contains, because all holds the very
        // same instances.
        var drivers = ServiceController.GetDevices();                  // 드라이버는 다시 시작하지 않는다
        var all = ServiceController.GetServices().Concat(drivers).ToArray();
        var off = 0; var started = 0; var fine = 0; var gone = 0; var kept = 0; var failed = 0;
        try
        {
            foreach (var (name, count) in repeat.Take(10))
            {
                ct.ThrowIfCancellationRequested();
                // The event may carry either the display name or the short service name, so both
                // are compared ignoring case; the first match wins.
                var sc = all.FirstOrDefault(x =>
                    string.Equals(x.DisplayName, name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(x.ServiceName, name, StringComparison.OrdinalIgnoreCase));
                // A name no longer present in the service list counts as gone and is only noted.
                if (sc is null) { gone++; _exec.Note($"서비스 '{name}' ({count}번 실패)", "지금은 없음 (이미 제거됨) — 할 일 없음"); continue; }
                var svc = sc.ServiceName;
                if (sc.StartType == ServiceStartMode.Disabled)
                    { fine++; _exec.Note($"서비스 '{name}' [{svc}]", "이미 '사용 안 함' — 바꾸지 않음"); continue; }
                // A disappeared binary is the only case that disables a service, and even then it
                // is skipped for updated or Microsoft/Store components and for paths under the
                // Windows folder.
                var missing = MissingFile(svc);
                if (missing is not null)
                {
                    var updated = UpdatedOrMicrosoft(missing);
                    if (updated is not null)
                    {
                        // 끊긴 게 아니라 업데이트된 것이다 — 끄지 않는다.
                        kept++;
                        _exec.Note($"서비스 '{name}' [{svc}]",
                            $"실행 파일 없음({missing}) — {updated} → 끄지 않음");
                        continue;
                    }
                    if (IsUnderWindows(missing))
                    {
                        // Windows 자체 구성요소인데 파일이 없음 = 망가진 서비스.
                        // 시스템 파일은 시스템 파일 복구(DISM/SFC) 조치의 몫 — 여기선 손대지 않는다.
                        kept++;
                        _exec.Note($"서비스 '{name}' [{svc}]", "Windows 구성요소 파일이 없음(" + missing + ") — 끄지 않음 (시스템 파일 복구 대상)");
                        continue;
                    }
                    // The prior Start value is embedded in the step description so the change can
                    // be reverted by hand.
                    var previous = StartValue(svc);
                    var okOff = await _exec.RunAsync(
                        $"서비스 사용 안 함: {name} [{svc}] — 실행 파일 없음({missing}), {count}번 실패 · 이전 Start={previous?.ToString() ?? "없음"} (되돌리려면 이 값으로)",
                        _ =>
                        {
                            using var key = Registry.LocalMachine.OpenSubKey(
                                @"SYSTEM\CurrentControlSet\Services\" + svc, writable: true)
                                ?? throw new InvalidOperationException("서비스 키를 열지 못함");
                            // Start=4 is the registry value for a disabled service; it is written
                            // directly rather than through ServiceController.
                            key.SetValue("Start", 4, RegistryValueKind.DWord);
                            return Task.CompletedTask;
                        }, ct).ConfigureAwait(false);
                    if (okOff) off++; else failed++;
                    continue;
                }
                // Refresh re-reads status and start type so the decisions below use current
                // values, not those cached when the list was built.
                sc.Refresh();
                if (drivers.Contains(sc))
                {
                    fine++;
                    _exec.Note($"드라이버 '{name}' [{svc}] ({count}번 실패)",
                        $"파일 있음 · 상태 {sc.Status} — 드라이버는 다시 시작하지 않음 (Windows 구성요소·장치 드라이버 업데이트 대상)");
                    continue;
                }
                // Only an automatic service that is currently stopped is started; it is given 30
                // seconds to reach Running, and a timeout inside the delegate marks the step as
                // failed.
                if (sc.StartType == ServiceStartMode.Automatic
                    && sc.Status == ServiceControllerStatus.Stopped)
                {
                    var okStart = await _exec.RunAsync(
                        $"서비스 다시 시작: {name} [{svc}] — 자동 시작인데 멈춰 있음, {count}번 실패", _ =>
                        {
                            sc.Start();
                            sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                            return Task.CompletedTask;
                        }, ct).ConfigureAwait(false);
                    if (okStart) started++; else failed++;
                    continue;
                }
                // Anything else (running, manual, pending) is treated as a transient failure and
                // left alone.
                fine++;
                _exec.Note($"서비스 '{name}' [{svc}] ({count}번 실패)",
                    $"지금 상태 {sc.Status} · 시작 유형 {sc.StartType} — 바꾸지 않음 (일시적 실패로 보임)");
            }
        }
        finally { foreach (var sc in all) sc.Dispose(); }
        var summary = $"끈 서비스 {off}개 · 다시 시작 {started}개 · 지금 정상 {fine}개"
            + (gone > 0 ? $" · 이미 없음 {gone}개" : "")
            + (kept > 0 ? $" · 끄지 않고 그대로(Windows·Microsoft 구성요소, 업데이트된 프로그램) {kept}개" : "");
        // Failures yield "partial failure" when at least one service was disabled or started and
        // "failure" otherwise; without failures, no changes means a skip, not success.
        if (failed > 0) return (off + started > 0 ? "일부 실패 (" : "실패 (") + summary + $" · 실패 {failed}개)";
        return off + started > 0 ? "성공 (" + summary + ")" : "건너뜀: 바꿀 서비스 없음 (" + summary + ")";
    }

    /// <summary>
    /// Returns the DWORD Start value, or null when the key or value is absent or not an int.
    /// </summary>
    private static int? StartValue(string svc)
    {
        using var key = Registry.LocalMachine.OpenSubKey(
            @"SYSTEM\CurrentControlSet\Services\" + svc);
        return key?.GetValue("Start") as int?;
    }

    /// <summary>
    /// 서비스 실행 파일(또는 svchost 계열의 ServiceDll)이 없으면 그 경로를 돌려준다(끄는 근거).
    /// 파일이 있거나 경로를 읽을 수 없으면 null(건드리지 않음).
    /// </summary>
    private static string? MissingFile(string svc)
    {
        // ImagePath is read unexpanded because ServicePath expands environment variables itself;
        // an absent service key means no judgement.
        using var key = Registry.LocalMachine.OpenSubKey(
            @"SYSTEM\CurrentControlSet\Services\" + svc);
        if (key is null) return null;
        var path = ServicePath(key.GetValue("ImagePath", null,
            RegistryValueOptions.DoNotExpandEnvironmentNames)?.ToString());
        if (path is not null && !File.Exists(path)) return path;
        // When the main image exists (for example svchost.exe), the Parameters\ServiceDll value is
        // checked too, since shared-host services load their code from that DLL.
        using var param = key.OpenSubKey("Parameters");                // svchost 계열
        var dll = ServicePath(param?.GetValue("ServiceDll", null,
            RegistryValueOptions.DoNotExpandEnvironmentNames)?.ToString());
        return dll is not null && !File.Exists(dll) ? dll : null;
    }

    /// <summary>
    /// ImagePath에서 실행 파일 경로만 꺼낸다(따옴표·인수 제거). \SystemRoot\..., system32\...,
    /// \??\... 형태는 펼친다 — 펼치지 못하면 null(=판단 보류·건드리지 않음).
    /// </summary>
    public static string? ServicePath(string? raw)
    {
        // Blank input returns null; environment variables such as %SystemRoot% are expanded before
        // parsing.
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var value = Environment.ExpandEnvironmentVariables(raw.Trim());
        string exe;
        if (value.StartsWith('"'))
        {
            // A quoted path is taken up to the closing quote: "C:\Program Files\App\svc.exe" -k
            // gives C:\Program Files\App\svc.exe. A lone opening quote falls back to trimming
            // quotes.
            var end = value.IndexOf('"', 1);
            exe = end > 1 ? value.Substring(1, end - 1) : value.Trim('"');
        }
        else
        {
            // Unquoted paths are cut after the earliest .exe, .sys or .dll found past position 0:
            // C:\Windows\system32\svchost.exe -k netsvcs gives C:\Windows\system32\svchost.exe.
            // With none found, the first space-separated token is used.
            var dot = new[] { value.IndexOf(".exe", StringComparison.OrdinalIgnoreCase),
                              value.IndexOf(".sys", StringComparison.OrdinalIgnoreCase),
                              value.IndexOf(".dll", StringComparison.OrdinalIgnoreCase) }
                .Where(x => x > 0).DefaultIfEmpty(-1).Min();
            exe = dot > 0 ? value[..(dot + 4)] : value.Split(' ')[0];
        }
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // \SystemRoot\System32\drivers\x.sys drops its 12-character prefix and joins the Windows
        // folder, giving for example C:\Windows\System32\drivers\x.sys. \??\C:\x\y.sys loses its
        // 4-character prefix, and relative system32\ or syswow64\ paths are joined to the Windows
        // folder.
        if (exe.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase))
            exe = Path.Combine(windows, exe[12..]);                    // 네이티브 접두어 → 드라이브 문자
        else if (exe.StartsWith(@"\??\", StringComparison.Ordinal)) exe = exe[4..];
        else if (exe.StartsWith(@"system32\", StringComparison.OrdinalIgnoreCase)
              || exe.StartsWith(@"syswow64\", StringComparison.OrdinalIgnoreCase))
            exe = Path.Combine(windows, exe);
        // Only rooted paths with no invalid characters are returned; anything else is null, which
        // callers treat as "do not touch".
        return Path.IsPathRooted(exe) && exe.IndexOfAny(Path.GetInvalidPathChars()) < 0 ? exe : null;
    }

    /// <summary>
    /// Microsoft·스토어 구성요소이거나, 경로의 버전 폴더만 바뀌고 프로그램(부모 폴더)은 그대로면
    /// 끊긴 서비스가 아니라 업데이트 중이다 — 그 이유를 돌려준다. 아니면 null.
    /// </summary>
    public static string? UpdatedOrMicrosoft(string missing)
    {
        // Any path containing \Microsoft\ or \WindowsApps\ (ignoring case) counts as
        // self-updating, whatever follows.
        if (missing.Contains(@"\Microsoft\", StringComparison.OrdinalIgnoreCase)
            || missing.Contains(@"\WindowsApps\", StringComparison.OrdinalIgnoreCase))
            return "Microsoft·스토어 구성요소 (스스로 업데이트)";
        var folder = Path.GetDirectoryName(missing);
        // Example: with C:\Program Files\App\2.1.0\svc.exe missing, the folder 2.1.0 matches
        // VersionDir and C:\Program Files\App still exists, so a reason is returned and the
        // service is kept.
        if (folder is not null && VersionDir.IsMatch(Path.GetFileName(folder)))
        {
            var parent = Path.GetDirectoryName(folder);                // 프로그램 폴더 이름은 버전이 아니다
            if (parent is not null && Directory.Exists(parent)) return "버전 폴더만 바뀜 (프로그램은 설치돼 있음 — 업데이트 중일 수 있음)";
        }
        return null;
    }

    /// <summary>버전 폴더 모양: 1.2 ~ 1.2.3.4.5 같은 점으로 나뉜 숫자</summary>
    private static readonly Regex VersionDir = new(@"^\d+(\.\d+){1,4}$");

    private static bool IsUnderWindows(string path)
    {
        // A single trailing backslash is enforced so C:\Windows\ matches C:\Windows\System32\x.dll
        // but not C:\WindowsApps\x.dll.
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows).TrimEnd('\\') + "\\";
        return path.StartsWith(windows, StringComparison.OrdinalIgnoreCase);
    }

    public async Task<string> ResetNetworkAsync(CancellationToken ct)
    {
        // 설정을 비우기 전에 ipconfig 전체를 로그 폴더에 남긴다(되돌리는 자료).
        try
        {
            // The backup is best-effort: only IO, invalid-operation and timeout errors are
            // swallowed, so the reset goes on without it; the timestamped name keeps earlier
            // backups.
            var all = await Native.RunReadOnlyAsync("ipconfig.exe", "/all", ct).ConfigureAwait(false);
            var file = Path.Combine(_paths.LogDir, $"네트워크설정백업_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
            await File.WriteAllTextAsync(file, all.Text, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or System.TimeoutException) { }
        var flush = await _exec.RunAsync("DNS 캐시 비우기 (ipconfig /flushdns)", async c =>
        {
            await Native.RunChangeAsync("ipconfig.exe", "/flushdns", Short, c).ConfigureAwait(false);
            // 종료 코드를 검사하지 않는다 — 캐시가 비어 있으면 "찾을 수 없음"으로 끝날 수 있다
        }, ct).ConfigureAwait(false);
        // All three executor steps run even if an earlier one fails; success requires all of them.
        var winsock = await _exec.RunAsync("Winsock 초기화 (netsh winsock reset)", async c =>
        {
            var code = await Native.RunChangeAsync("netsh.exe", "winsock reset", Short, c)
                                   .ConfigureAwait(false);
            if (code != 0) throw new InvalidOperationException($"종료 코드 {code}");
        }, ct).ConfigureAwait(false);
        var tcp = await _exec.RunAsync("TCP/IP 초기화 (netsh int ip reset)", async c =>
        {
            var code = await Native.RunChangeAsync("netsh.exe", "int ip reset",
                                                   Short, c).ConfigureAwait(false);
            if (code != 0) throw new InvalidOperationException($"종료 코드 {code}");
        }, ct).ConfigureAwait(false);
        return flush && winsock && tcp ? "성공 (재부팅 필요)" : "일부 실패";
    }

    /// <summary>
    /// The disabled check runs before any executor step, so a policy-disabled or missing W32Time
    /// produces a skip, not a logged failure.
    /// </summary>
    public async Task<string> TimeSyncAsync(CancellationToken ct)
    {
        // 서비스가 '사용 안 함'이면 켜지 않는다(정책일 수 있음).
        using (var sc = new ServiceController("W32Time"))
        {
            bool disabled;
            // Reading StartType of a service that does not exist throws InvalidOperationException,
            // which is used here as "not installed".
            try { disabled = sc.StartType == ServiceStartMode.Disabled; }
            catch (InvalidOperationException) { return "건너뜀: Windows 시간 서비스를 찾지 못함"; }
            if (disabled) return "건너뜀: Windows 시간 서비스가 '사용 안 함'입니다 (회사 정책일 수 있어 바꾸지 않음)";
        }
        var code = -1;
        var okAll = await _exec.RunAsync("시간 서비스 시작 → 시간 서버와 다시 맞추기 (w32tm /resync /force)",
            async c =>
            {
                using (var sc = new ServiceController("W32Time"))
                {
                    if (sc.Status == ServiceControllerStatus.Stopped) sc.Start();
                    // A start timeout is swallowed so w32tm still runs; its exit code alone
                    // decides the step.
                    try { sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30)); }
                    catch (System.ServiceProcess.TimeoutException) { }
                }
                code = await Native.RunChangeAsync("w32tm.exe", "/resync /force", Short, c)
                                   .ConfigureAwait(false);
                if (code != 0) throw new InvalidOperationException($"w32tm 종료 코드 {code} (시간 서버에 연결되지 않았을 수 있음)");
            }, ct).ConfigureAwait(false);
        return okAll ? "성공" : "실패";
    }

    public async Task<string> PrintQueueResetAsync(CancellationToken ct)
    {
        // Queued print jobs live in spool\PRINTERS as .spl and .shd files; the extension is
        // lowercased before matching so .SPL also matches.
        var spool = Path.Combine(_paths.WindowsDir, "System32", "spool", "PRINTERS");
        var removed = 0;
        var ok = await _exec.RunAsync($"인쇄 스풀러 멈춤 → 대기 문서 삭제({spool}) → 다시 시작",
            async c =>
            {
                try
                {
                    // Jobs are deleted only after the Spooler has been stopped; removed counts
                    // only files actually deleted, and the finally restarts the Spooler even when
                    // stopping fails.
                    await StopServicesAsync(["Spooler"], c).ConfigureAwait(false);
                    if (Directory.Exists(spool))
                        foreach (var f in SafePaths.EnumerateFilesNoLinks(spool)
                                 .Where(f => f.Extension.ToLowerInvariant() is ".spl" or ".shd"))
                            try { f.Delete(); removed++; }
                            catch (IOException) { } catch (UnauthorizedAccessException) { }
                }
                finally { StartServices(["Spooler"]); }
            }, ct).ConfigureAwait(false);
        return ok ? $"성공 (대기 문서 파일 {removed}개 삭제)" : "실패";
    }

    public Task<string> DriverUpdateAsync(CancellationToken ct) =>
        WindowsUpdateCenter.InstallDriversAsync(_exec, ct);

    public async Task<string> DeviceRestartAsync(CancellationToken ct)
    {
        // 다시 시작하기(pnputil /restart-device)는 Windows 10 2004(빌드 19041) 이상에서만 됩니다.
        if (Environment.OSVersion.Version.Build < 19041)
            return "건너뜀: 장치 다시 시작(pnputil /restart-device)은 Windows 10 2004(빌드 19041) 이상에서만 됩니다";
        // 다시 시작으로 풀릴 수 있는 오류 코드만 대상. 드라이버 교체가 필요한 오류는
        // 드라이버 업데이트의 몫입니다.
        var targets = new List<(string Name, string Id, int Code)>();
        // Lists every Plug and Play device with a non-zero ConfigManagerErrorCode; the code is
        // clamped to 0–1000 and a missing one becomes 0 before DeviceCodes.Restartable filters it.
        using (var searcher = new ManagementObjectSearcher(
                   "SELECT Name, ConfigManagerErrorCode, PNPDeviceID "
                   + "FROM Win32_PnPEntity WHERE ConfigManagerErrorCode <> 0"))
            foreach (ManagementObject o in searcher.Get())
                using (o)
                {
                    var code = (int)Math.Clamp(Units.ToLongOrNull(
                        o["ConfigManagerErrorCode"]) ?? 0, 0, 1000);
                    var id = o["PNPDeviceID"]?.ToString() ?? "";
                    // The ID goes inside double quotes on the pnputil command line, so empty IDs
                    // and IDs containing a quote are excluded.
                    if (DeviceCodes.Restartable(code) && id.Length > 0 && !id.Contains('"'))
                        targets.Add((o["Name"]?.ToString() ?? id, id, code));
                }
        if (targets.Count == 0)
            return "건너뜀: 다시 시작할 오류 장치가 없음 (이미 정상이거나 드라이버 교체가 필요한 오류)";
        var done = 0;
        // At most ten devices are restarted; the result compares successes with the full target
        // count.
        foreach (var t in targets.Take(10))
        {
            var ok = await _exec.RunAsync($"장치 다시 시작: {t.Name} (코드 {t.Code})", async c =>
            {
                var code = await Native.RunChangeAsync("pnputil.exe",
                    "/restart-device \"" + t.Id + "\"", Short, c).ConfigureAwait(false);
                // 3010 is the Windows success-but-restart-required code and is treated as success.
                if (code != 0 && code != 3010) throw new InvalidOperationException($"pnputil 종료 코드 {code}");
            }, ct).ConfigureAwait(false);
            if (ok) done++;
        }
        return done == targets.Count ? $"성공 ({done}개 다시 시작)"
             : done > 0 ? $"일부 실패 ({done}/{targets.Count}개)"
             : "실패";
    }

    public async Task<string> ProxyResetAsync(CancellationToken ct)
    {
        // 사용자 프록시: HKU\<sid>\...\Internet Settings의 ProxyEnable을 0으로.
        // 절차: 서버 값을 로그에 남기고 → ProxyEnable만 0으로 쓴다.
        // 되돌리기는 ProxyEnable을 1로 다시 쓰면 된다(서버 값은 그대로 남는다).
        var changed = 0;
        // For every user hive from ConfigCollector.UserSids, only a ProxyEnable stored as DWORD 1
        // is acted on; absent or other values are left alone.
        foreach (var sid in ConfigCollector.UserSids())
        {
            string? server;
            using (var ip = Registry.Users.OpenSubKey(
                sid + @"\Software\Microsoft\Windows\CurrentVersion\Internet Settings"))
            {
                if (ip?.GetValue("ProxyEnable") is not int e || e != 1) continue;
                server = ip.GetValue("ProxyServer")?.ToString();      // 되돌릴 때 다시 넣을 값(로그에 남음)
            }
            // The key is reopened writable inside the step so the write happens under the
            // executor; only the last six characters of the SID appear in the description.
            var ok = await _exec.RunAsync(
                $"사용자 프록시 '사용 안 함' ({sid[^6..]}, 지금 값 {server})", _ =>
            {
                using var ip = Registry.Users.OpenSubKey(
                    sid + @"\Software\Microsoft\Windows\CurrentVersion\Internet Settings", writable: true)
                    ?? throw new InvalidOperationException("레지스트리를 열지 못함");
                ip.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
                return Task.CompletedTask;
            }, ct).ConfigureAwait(false);
            if (ok) changed++;
        }
        // 시스템(WinHTTP) 프록시: netsh winhttp reset proxy로 비운다(되돌리기는 netsh으로 직접 적용).
        using (var connections = Registry.LocalMachine.OpenSubKey(
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings\Connections"))
        {
            // WinHttpSettings is a binary blob decoded by ConfigCollector.WinHttpProxy; an empty
            // result means no system proxy, so netsh is not run.
            var current = ConfigCollector.WinHttpProxy(
                connections?.GetValue("WinHttpSettings") as byte[]);
            if (current.Length > 0)
            {
                var ok = await _exec.RunAsync(
                    "시스템 프록시 초기화 (netsh winhttp reset proxy, 지금 값 " + current + ")", async c =>
                {
                    var code = await Native.RunChangeAsync("netsh.exe", "winhttp reset proxy",
                                                           Short, c).ConfigureAwait(false);
                    if (code != 0) throw new InvalidOperationException($"종료 코드 {code}");
                }, ct).ConfigureAwait(false);
                if (ok) changed++;
            }
        }
        // changed counts user hives and the system proxy together; zero means nothing was on.
        return changed > 0 ? $"성공 ({changed}곳)" : "건너뜀: 켜진 프록시가 없음";
    }

    public async Task<string> HostsRestoreAsync(CancellationToken ct)
    {
        var hosts = ConfigCollector.HostsPath();
        // A timestamped .bak name, e.g. hosts.zennerix-<stamp>.bak, sits next to the hosts file;
        // copying with overwrite false makes a name clash throw, so the step fails before hosts is
        // rewritten.
        var bak = $"{hosts}.zennerix-{DateTime.Now:yyyyMMdd_HHmmss}.bak";
        var okWrite = await _exec.RunAsync(
            "hosts 파일을 " + Path.GetFileName(bak) + "로 보관하고 Windows 기본 내용으로 바꿈", async c =>
        {
            if (File.Exists(hosts)) File.Copy(hosts, bak, overwrite: false);
            // Written as UTF-8 without a byte order mark; the copy comes first so the old content
            // is preserved before it is replaced.
            await File.WriteAllTextAsync(hosts, DefaultHosts, new UTF8Encoding(false), c)
                      .ConfigureAwait(false);
        }, ct).ConfigureAwait(false);
        if (!okWrite) return "실패 (백신이 hosts 파일 변경을 막았을 수 있음)";
        // The flush result is ignored; only the hosts write decides success.
        await _exec.RunAsync("DNS 캐시 비우기 (ipconfig /flushdns)", async c =>
        {
            // 종료 코드를 검사하지 않는다 — 캐시가 비어 있으면 "찾을 수 없음"으로 끝날 수 있다
            await Native.RunChangeAsync("ipconfig.exe", "/flushdns", Short, c).ConfigureAwait(false);
        }, ct).ConfigureAwait(false);
        return "성공 (이전 파일: " + bak + ")";
    }

    public async Task<string> OfficeRepairAsync(CancellationToken ct)
    {
        string? platform;
        string? culture;
        // Platform and ClientCulture come from the Click-to-Run configuration key; a missing key
        // leaves both null, which leads to the skip below.
        using (var c = Registry.LocalMachine.OpenSubKey(
            @"SOFTWARE\Microsoft\Office\ClickToRun\Configuration"))
        {
            platform = c?.GetValue("Platform")?.ToString();
            culture = c?.GetValue("ClientCulture")?.ToString();
        }
        var exe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles),
                               "microsoft shared", "ClickToRun", "OfficeClickToRun.exe");
        if (platform is null || !File.Exists(exe))
            return "건너뜀: 클릭투런(Microsoft 365) Office가 아님 — 설정 > 앱 > Office > 수정에서 복구하세요";
        // Both values are interpolated into the repair command line, so only x86/x64 and culture
        // tags like en-us or ko-kr are accepted.
        if (platform is not ("x86" or "x64")
            || culture is null || !System.Text.RegularExpressions.Regex.IsMatch(
                culture, "^[a-zA-Z]{2,3}-[a-zA-Z]{2,4}$"))
            return "건너뜀: Office 설정 값을 확인하지 못함";
        var ok = await _exec.RunAsync(
            $"Office 빠른 복구 (OfficeClickToRun scenario=Repair RepairType=QuickRepair, {platform} {culture})",
            async c =>
        {
            // forceappshutdown=True closes running Office programs and DisplayLevel=False hides
            // the repair UI; a non-zero exit fails the step.
            var code = await Native.RunChangeAsync(exe,
                $"scenario=Repair platform={platform} culture={culture} RepairType=QuickRepair "
                + "forceappshutdown=True DisplayLevel=False", Long, c).ConfigureAwait(false);
            if (code != 0) throw new InvalidOperationException($"종료 코드 {code}");
        }, ct).ConfigureAwait(false);
        return ok ? "성공 (Office 프로그램을 다시 열어 확인하세요)"
                  : "실패 — 설정 > 앱 > Office > 수정 > 온라인 복구를 하세요";
    }

    /// <summary>
    /// 지정한 서비스에 STOP을 보내고(이미 멈췄거나 멈추는 중이면 보내지 않음),
    /// 2초 뒤 서비스마다 최대 30초 '멈춤' 상태를 기다린다.
    /// </summary>
    private static async Task StopServicesAsync(IEnumerable<string> names, CancellationToken ct)
    {
        // names is enumerated twice (stop pass, then wait pass), so callers pass arrays. Status or
        // Stop errors, such as a missing service, propagate to the caller.
        foreach (var name in names)
        {
            using var sc = new ServiceController(name);
            if (sc.Status is ServiceControllerStatus.Stopped or ServiceControllerStatus.StopPending)
                continue;
            sc.Stop();
        }
        // The cancellable delay gives stop requests time to act; each wait then allows up to 30
        // seconds, and timeouts are swallowed, leaving any check to the caller.
        await Task.Delay(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false);
        foreach (var name in names)
        {
            using var sc = new ServiceController(name);
            try { sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30)); }
            catch (System.ServiceProcess.TimeoutException) { }
        }
    }

    /// <summary>
    /// Only services in Stopped state are started; a stop-pending one is left as is.
    /// InvalidOperationException is caught per service so one failure does not keep the rest from
    /// starting.
    /// </summary>
    private static void StartServices(IEnumerable<string> names)
    {
        foreach (var name in names)
            try
            {
                using var sc = new ServiceController(name);
                if (sc.Status == ServiceControllerStatus.Stopped) sc.Start();
            }
            catch (InvalidOperationException) { }
    }
}
