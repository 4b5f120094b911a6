using System.Diagnostics;
using System.ServiceProcess;
using Zennerix.Core.Safety;
using Microsoft.Win32;

namespace DravoRia.Platform;

/// <summary>
/// Zennerix를 이 PC에 설치·제거한다.
/// 형태: <c>C:\Program Files\Zennerix\</c>의 프로그램 파일과 시스템 PATH 등록, 아이콘, 파일·링크 연결이 전부다.
/// exe가 그 자신을 복사하므로, 신규 설치는 <b>다운로드한 exe를 실행하기만 하면 끝</b>이다.
/// 설치 마법사·MSI·Setup.exe는 필요 없고 만들지도 않는다.
/// 사용자 데이터(ProgramData\Zennerix)는 <b>제거해도 남긴다</b> — 점검 기록·보고서·변경 기록은 보관 자료다.
/// </summary>
public sealed class Installer
{
    /// <summary>서비스 이름. 우리가 만든 서비스는 이 이름뿐이다.</summary>
    public const string ServiceName = "DravoRia";

    /// <summary>사람이 보는 빌드 구분.</summary>
    public const string BuildKind = "정식판";

    /// <summary>현재 빌드가 RC/시험본인지.</summary>
    public static bool IsReleaseCandidate => false;

    /// <summary>여기가 윈도우 샌드박스(일회용 PC)인지.</summary>
    public static bool InWindowsSandbox => Directory.Exists(@"C:\Users\WDAGUtilityAccount");

    /// <summary>
    /// Machine-wide environment key, so the PATH change applies to every user.
    /// </summary>
    private const string EnvKey = @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment";
    private const string OldExeName = "DravoRia.exe.old";
    private const string MtrProgId = "Zennerix.EnrollFile";
    private const string UrlScheme = "zennerix";

    /// <summary>Zennerix를 제거할 때만 건드리는 파일들. 여기 있는 것 말고는 지우지 않는다.</summary>
    private static readonly string[] OurFiles = ["DravoRia.exe", "appsettings.json", "README.md", OldExeName];

    private readonly IChangeExecutor _exec;
    private readonly Action<string> _echo;

    // 환경 변수가 바뀐 것을 열려 있는 창들에 알린다.
    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern nint SendMessageTimeout(nint hWnd, uint msg, nint wParam, string lParam, uint flags, uint timeout, out nint result);

    public Installer(IChangeExecutor exec, Action<string> echo)
    {
        _exec = exec;
        _echo = echo;
    }

    /// <summary>PATH가 바뀌었으면 true — 새로 여는 창부터 적용된다.</summary>
    public bool PathAdded { get; private set; }

    /// <summary>설치 폴더 — 이 안의 <c>DravoRia.exe</c>가 운영 agent다.</summary>
    public static string InstallDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Zennerix");

    /// <summary>설치된 exe의 전체 경로.</summary>
    public static string InstalledExe => Path.Combine(InstallDir, "DravoRia.exe");

    /// <summary>
    /// exe의 파일 버전. 없거나 읽을 수 없으면 null (오래된 파일은 버전이 없을 수 있다).
    /// </summary>
    public static Version? VersionOf(string exe)
    {
        if (!File.Exists(exe)) return null;
        try
        {
            var text = FileVersionInfo.GetVersionInfo(exe).FileVersion;
            // A FileVersion that is null or contains text beyond the numbers fails to parse and
            // yields null.
            return Version.TryParse(text, out var v) ? v : null;
        }
        catch (FileNotFoundException) { return null; }
    }

    /// <summary>이 exe가 가진 버전. 실행 경로를 알 수 없으면 null.</summary>
    public static Version? ThisVersion
    {
        get
        {
            var self = Environment.ProcessPath;
            return self is null ? null : VersionOf(self);
        }
    }

    /// <summary>지금 실행 중인 exe가 <b>설치된</b> 설치 폴더 사본인지.</summary>
    public static bool RunningFromInstallDir() =>
        string.Equals(Path.GetDirectoryName(Environment.ProcessPath)?.TrimEnd('\\'),
                      InstallDir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);

    /// <summary>지금 폴더에 설치된 것보다 새 DravoRia.exe가 있으면 그 경로, 아니면 null.</summary>
    public static string? NewerInCurrentFolder()
    {
        // 설치 폴더 사본으로 실행하지 않았다면 손대지 않는다.
        if (!RunningFromInstallDir()) return null;
        var here = Environment.CurrentDirectory;
        // When the working directory is the install folder, the candidate would be this same exe.
        if (string.Equals(Path.GetFullPath(here).TrimEnd('\\'), Path.GetFullPath(InstallDir).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            return null;
        var candidate = Path.Combine(here, "DravoRia.exe");
        var theirs = VersionOf(candidate);
        var mine = ThisVersion;
        return theirs is not null && (mine is null || theirs > mine) ? candidate : null;
    }

    /// <summary>
    /// 새 exe로 넘겨 기다린다.
    /// </summary>
    /// <returns>새 exe의 종료 코드.</returns>
    public async Task<int> HandOffAsync(string exe, IEnumerable<string> args, CancellationToken ct)
    {
        if (IsReleaseCandidate)
        {
            _echo("RC handoff blocked");
            return 5;
        }
        // Stays -1 if the delegate never runs to the point where it sets the exit code.
        int code = -1;
        await _exec.RunAsync($"새 버전으로 설치 넘김 ({exe})", async c =>
        {
            // The new exe starts in its own folder. Each argument is passed separately through
            // ArgumentList.
            var psi = new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe)! };
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi) ?? throw new InvalidOperationException("새 버전을 실행하지 못했습니다");
            // Cancelling stops only the wait. The started process keeps running.
            await p.WaitForExitAsync(c).ConfigureAwait(false);
            code = p.ExitCode;
        }, ct).ConfigureAwait(false);
        return code;
    }

    /// <summary>
    /// Zennerix를 설치한다 — 이 exe를 <c>%ProgramFiles%\Zennerix</c>로 복사하고 시스템 PATH에 더한 뒤,
    /// 아이콘과 .mtr 파일·zennerix:// 링크 연결을 만든다. 지금 실행한 exe는 무엇이든 된다 —
    /// 내려받은 파일, 데스크톱, USB — 복사하기만 하면 되니 <b>다운로드 받은 exe를 실행 → 설치 → 실행 끝</b>이다.
    /// 서비스(<paramref name="withService"/>)는 사용자가 명시적으로 골랐을 때만 등록한다.
    /// </summary>
    /// <returns>끝까지 성공했으면 true.</returns>
    public async Task<bool> InstallAsync(bool withService, CancellationToken ct)
    {
        if (IsReleaseCandidate)
        {
            _echo("RC 시험본: 운영 설치·서비스 변경을 차단했습니다.");
            return false;
        }
        var self = Environment.ProcessPath ?? throw new InvalidOperationException("실행 파일 위치를 알 수 없습니다");
        var srcDir = Path.GetDirectoryName(self)!;
        var dst = InstallDir;
        // When the running exe is already the installed copy, nothing is copied and the service is
        // not stopped.
        var sameFolder = string.Equals(Path.GetFullPath(srcDir).TrimEnd('\\'),
                                       Path.GetFullPath(dst).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
        var ok = true;

        // Read before the service is stopped below, so the restart decision later reflects the
        // state before install, not the stop this method makes.
        var wasRunning = ServiceRunning();
        // 설치 폴더 안의 exe를 그 자신이 덮어쓸 수는 없으니, 서비스를 먼저 내린다.
        if (!sameFolder && ServiceExists()) await StopServiceIfRunningAsync(ct).ConfigureAwait(false);

        if (!sameFolder)
        {
            // &= always evaluates its right side, so a failed step does not skip later steps. Only
            // service registration and start check ok before running.
            ok &= await _exec.RunAsync($"프로그램 복사 → {dst}", async c =>
            {
                Directory.CreateDirectory(dst);
                foreach (var name in OurFiles)
                {
                    var from = Path.Combine(srcDir, name);
                    var to = Path.Combine(dst, name);
                    if (!File.Exists(from)) continue;              // appsettings.json 같은 선택 파일
                    // 사용자의 appsettings.json은 업데이트로 덮어쓰지 않는다.
                    if (name == "appsettings.json" && File.Exists(to)) continue;
                    // 운영 중인 exe는 Windows가 잠그니 지우지 않고 덮어쓴다. 실행 중이면 서비스를 내리고 기다린다.
                    for (var attempt = 1; ; attempt++)
                    {
                        try
                        {
                            // Copy is tried up to 15 times when the service was running before
                            // install, else 3, with a 1-second pause between tries: about 14 s or
                            // 2 s of waiting. After the last try, the agent exe falls to the
                            // rename path below, and any other file fails the step.
                            File.Copy(from, to, overwrite: true);
                            break;
                        }
                        catch (IOException) when (attempt < (wasRunning ? 15 : 3))
                        {
                            await Task.Delay(1000, c).ConfigureAwait(false);      // 서비스가 내려가길 잠깐 기다리며 재시도
                        }
                        catch (IOException) when (name == "DravoRia.exe")     // 서비스·창을 끌 수 없으면 옆으로 밀어 둔다
                        {
                            var aside = Path.Combine(dst, OldExeName);
                            try { if (File.Exists(aside)) File.Delete(aside); } catch (Exception x) when (x is IOException or UnauthorizedAccessException) { }
                            // The old exe is renamed rather than deleted so the copy below can
                            // take its name. The next install deletes the .old file first, and
                            // uninstall removes it with the other files.
                            File.Move(to, aside, overwrite: true);                 // 파일 이름·자리 교체는 가능하다
                            // overwrite is false because the name was just freed by the move. If
                            // something recreated the file in between, this throws instead of
                            // replacing it.
                            File.Copy(from, to, overwrite: false);                 // 같은 이름으로 새 버전을 넣는다
                            _echo("실행 중인 이전 버전은 DravoRia.exe.old 로 바꿔 두고 새 버전을 넣었습니다 (다음 설치 때 지움).");
                            break;
                        }
                        catch (IOException ex)
                        {
                            throw new IOException(
                                $"{name} 을(를) 덮어쓰지 못했습니다. Zennerix 창이 열려 있으면 닫고 다시 설치하세요. ({ex.Message})", ex);
                        }
                    }
                }
            }, ct).ConfigureAwait(false);
        }

        ok &= await AddToPathAsync(dst, ct).ConfigureAwait(false);

        // 시작 메뉴·바탕화면 바로가기 — 설치 폴더의 exe를 가리킨다. 제거할 때 함께 지운다.
        var target = Path.Combine(dst, "DravoRia.exe");
        ok &= await _exec.RunAsync("Zennerix 아이콘 만들기 (시작 메뉴·바탕화면)", _ =>
        {
            foreach (var lnk in ShortcutPaths())
                CreateShortcut(lnk, target, dst, "Zennerix PC");
            return Task.CompletedTask;
        }, ct).ConfigureAwait(false);

        // .mtr — 서버 등록 파일을 더블클릭하면 이 exe(enroll-file)가 받는다.
        ok &= await _exec.RunAsync("서버 등록 파일(.mtr) 연결 (더블클릭하면 Zennerix로 등록)", _ =>
        {
            // Written under HKLM, so the association applies to all users and needs administrator
            // rights.
            using (var ext = Registry.LocalMachine.CreateSubKey(@"Software\Classes\.mtr"))
                ext!.SetValue("", MtrProgId);
            using (var prog = Registry.LocalMachine.CreateSubKey(@"Software\Classes\" + MtrProgId))
            {
                prog!.SetValue("", "Zennerix 서버 등록 파일");
                using var icon = prog.CreateSubKey("DefaultIcon");
                // Index 0 takes the first icon embedded in the exe.
                icon!.SetValue("", $"\"{target}\",0");
                using var cmd = prog.CreateSubKey(@"shell\open\command");
                // %1 is quoted so a file path with spaces reaches enroll-file as one argument.
                cmd!.SetValue("", $"\"{target}\" enroll-file \"%1\"");
            }
            return Task.CompletedTask;
        }, ct).ConfigureAwait(false);

        // zennerix:// — 콘솔의 원클릭 서명 링크를 이 exe(sign-url)가 받는다.
        ok &= await _exec.RunAsync("콘솔 원클릭 서명 링크(zennerix://) 연결", _ =>
        {
            using (var proto = Registry.LocalMachine.CreateSubKey(@"Software\Classes\" + UrlScheme))
            {
                proto!.SetValue("", "URL:Zennerix 원격 조치 서명");
                // An empty "URL Protocol" value is what makes Windows treat this key as a URL
                // scheme handler.
                proto.SetValue("URL Protocol", "");
                using var icon = proto.CreateSubKey("DefaultIcon");
                icon!.SetValue("", $"\"{target}\",0");
                using var cmd = proto.CreateSubKey(@"shell\open\command");
                cmd!.SetValue("", $"\"{target}\" sign-url \"%1\"");
            }
            return Task.CompletedTask;
        }, ct).ConfigureAwait(false);

        // Only for the no-service install. With withService, the start step at the end restarts
        // it, and that step runs only when every earlier step succeeded.
        if (!withService && wasRunning)
        {
            // 설치하면서 잠깐 내린 서비스는 다시 시작한다.
            ok &= await _exec.RunAsync("서비스 다시 시작 (설치 전에 실행 중이었음)", _ =>
            {
                using var s = new ServiceController(ServiceName);
                if (s.Status == ServiceControllerStatus.Stopped) s.Start();
                return Task.CompletedTask;
            }, ct).ConfigureAwait(false);
        }

        if (withService && ok)
        {
            var exe = Path.Combine(dst, "DravoRia.exe");
            if (ServiceExists())
            {
                // No create here. The start step below starts it only if it is stopped.
                _exec.Note("서비스 등록", "이미 등록됨 (다시 시작만 함)");
            }
            else
            {
                ok &= await _exec.RunAsync(
                    $"Windows 서비스 등록 ({ServiceName}, 지연된 자동 시작)",
                    async c =>
                    {
                        // sc.exe needs a space after each "name=". The path is quoted inside
                        // binPath because it contains spaces, e.g. binPath= "\"C:\Program
                        // Files\Zennerix\DravoRia.exe\"".
                        var res = await Native.RunChangeAsync(
                            "sc.exe", $"create \"{ServiceName}\" binPath= \"\\\"{exe}\\\"\" start= delayed-auto DisplayName= \"{ServiceName}\"",
                            TimeSpan.FromMinutes(1), c).ConfigureAwait(false);
                        if (res != 0) throw new InvalidOperationException($"sc create 종료 코드 {res}");
                        // This exit code is not checked. Only a failed create fails the
                        // registration step.
                        await Native.RunChangeAsync("sc.exe",
                            "description \"DravoRia\" \"Zennerix PC 유지보수 에이전트 - 주간 점검·장애 감시 (자동 복구는 사용자가 켠 경우만)\"",
                            TimeSpan.FromMinutes(1), c).ConfigureAwait(false);
                    }, ct).ConfigureAwait(false);
            }

            if (ok)
                ok &= await _exec.RunAsync("서비스 시작", _ =>
                {
                    using var sc = new ServiceController(ServiceName);
                    if (sc.Status == ServiceControllerStatus.Stopped) sc.Start();
                    return Task.CompletedTask;
                }, ct).ConfigureAwait(false);
        }

        return ok;
    }

    /// <summary>만드는 아이콘 자리 — 시작 메뉴(모든 사용자)·공용 바탕화면.</summary>
    private static IEnumerable<string> ShortcutPaths()
    {
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "Zennerix.lnk");
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "Zennerix.lnk");
    }

    /// <summary>윈도우 스크립트 호스트(WScript.Shell)로 바로가기를 만든다 — 외부 DLL·COM 타입 라이브러리 없이.</summary>
    private static void CreateShortcut(string lnk, string target, string workDir, string description)
    {
        // Late-bound through the ProgID, so no interop assembly is referenced.
        Type shellType = Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("WScript.Shell을 찾지 못함");
        dynamic shell = Activator.CreateInstance(shellType)!;
        try
        {
            dynamic link = shell.CreateShortcut(lnk);
            link.TargetPath = target;
            link.WorkingDirectory = workDir;
            link.Description = description;
            link.IconLocation = $"{target},0";   // exe 안의 아이콘을 쓴다
            link.Save();
        }
        finally { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell); }
    }

    /// <summary>
    /// Zennerix를 제거한다 — 서비스, 시스템 PATH 등록, .mtr 파일·zennerix:// 링크 연결, 아이콘, 설치 폴더의 우리 파일을 지운다.
    /// 사용자 데이터(ProgramData\Zennerix)는 <b>남긴다</b> — 점검 기록·보고서·변경 기록은 보관 자료다.
    /// </summary>
    public async Task<bool> UninstallAsync(CancellationToken ct)
    {
        if (IsReleaseCandidate)
        {
            _echo("RC 시험본: 운영 서비스·설치 제거를 차단했습니다.");
            return false;
        }
        var ok = true;
        if (ServiceExists())
        {
            await StopServiceIfRunningAsync(ct).ConfigureAwait(false);
            ok &= await _exec.RunAsync("Windows 서비스 삭제 (DravoRia)", async c =>
            {
                var res = await Native.RunChangeAsync("sc.exe", $"delete \"{ServiceName}\"", TimeSpan.FromMinutes(1), c).ConfigureAwait(false);
                if (res != 0) throw new InvalidOperationException($"sc delete 종료 코드 {res}");
            }, ct).ConfigureAwait(false);
        }

        ok &= await RemoveFromPathAsync(InstallDir, ct).ConfigureAwait(false);

        // .mtr 연결 — 이 설치가 HKLM에 심은 것이니 다시 묻지 않고 지운다.
        if (MtrAssociationExists())
            ok &= await _exec.RunAsync("서버 등록 파일(.mtr) 연결 삭제", _ =>
            {
                // The ProgId is removed together with the .mtr extension key that points to it.
                // Missing keys are ignored, so repeated uninstall does not fail.
                Registry.LocalMachine.DeleteSubKeyTree(@"Software\Classes\" + MtrProgId, throwOnMissingSubKey: false);
                Registry.LocalMachine.DeleteSubKeyTree(@"Software\Classes\.mtr", throwOnMissingSubKey: false);
                return Task.CompletedTask;
            }, ct).ConfigureAwait(false);

        // zennerix:// 링크 — 이 설치가 HKLM에 심은 것이니 다시 묻지 않고 지운다.
        if (UrlAssociationExists())
            ok &= await _exec.RunAsync("콘솔 원클릭 서명 링크(zennerix://) 연결 삭제", _ =>
            {
                Registry.LocalMachine.DeleteSubKeyTree(@"Software\Classes\" + UrlScheme, throwOnMissingSubKey: false);
                return Task.CompletedTask;
            }, ct).ConfigureAwait(false);

        // Only shortcuts that exist are listed, so this step is skipped when none remain.
        var links = ShortcutPaths().Where(File.Exists).ToList();
        if (links.Count > 0)
            ok &= await _exec.RunAsync("Zennerix 아이콘 삭제 (시작 메뉴·바탕화면)", _ =>
            {
                foreach (var lnk in links) File.Delete(lnk);
                return Task.CompletedTask;
            }, ct).ConfigureAwait(false);

        // An unknown process path becomes empty and counts as not running from the install folder.
        var runningFromInstallDir = (Environment.ProcessPath ?? "").StartsWith(InstallDir, StringComparison.OrdinalIgnoreCase);
        var dir = InstallDir;
        if (Directory.Exists(dir))
        {
            ok &= await _exec.RunAsync($"설치 폴더의 Zennerix 파일 삭제 ({dir})", _ =>
            {
                foreach (var name in OurFiles)
                {
                    // 지금 실행 중인 exe는 이 시점에 지울 수 없다(Windows가 잡고 있다). 폴더가 비면 지운다.
                    var path = Path.Combine(dir, name);
                    if (!File.Exists(path)) continue;
                    // The running exe is left in place. Every other listed file is still removed.
                    if (runningFromInstallDir && name == "DravoRia.exe") continue;
                    File.Delete(path);
                }
                // The folder is deleted only when empty, so files not in OurFiles keep it in
                // place.
                if (!runningFromInstallDir && Directory.GetFileSystemEntries(dir).Length == 0)
                    Directory.Delete(dir);
                return Task.CompletedTask;
            }, ct).ConfigureAwait(false);

            if (runningFromInstallDir)
                _echo($"설치 폴더에서 실행 중이라 DravoRia.exe 한 개는 남았습니다. 창을 닫은 뒤 {dir} 폴더를 직접 지우세요.");
        }

        // 점검 기록·보고서·변경 기록은 보관 자료이므로 남겨 둔다.
        var keepDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Zennerix");
        _echo($"점검 기록·보고서·변경 기록은 남겨 두었습니다: {keepDir}");
        return ok;
    }

    // ---------------------------------------------------------------- PATH (시스템 환경 변수)

    private async Task<bool> AddToPathAsync(string dir, CancellationToken ct)
    {
        using var key = Registry.LocalMachine.OpenSubKey(EnvKey, writable: false);
        // Read unexpanded so entries such as %SystemRoot% are written back as references, not as
        // fixed paths. The write uses ExpandString so they still expand.
        var current = key?.GetValue("Path", "", RegistryValueOptions.DoNotExpandEnvironmentNames) as string ?? "";
        // Install is idempotent for PATH. If the folder is already listed, nothing is written and
        // PathAdded stays false.
        if (PathVariable.Contains(current, dir))
        {
            _exec.Note("PATH 등록", "이미 등록됨");
            return true;
        }
        var updated = PathVariable.Add(current, dir);
        var changed = await _exec.RunAsync($"시스템 PATH에 추가: {dir}", _ =>
        {
            using var k = Registry.LocalMachine.OpenSubKey(EnvKey, writable: true)
                          ?? throw new InvalidOperationException("환경 변수 레지스트리를 열 수 없습니다");
            k.SetValue("Path", updated, RegistryValueKind.ExpandString);
            return Task.CompletedTask;
        }, ct).ConfigureAwait(false);
        // Broadcast only after a real write. A dry run leaves the environment unchanged.
        if (changed && !_exec.DryRun) BroadcastEnvironmentChange();
        PathAdded = changed;
        return changed;
    }

    private async Task<bool> RemoveFromPathAsync(string dir, CancellationToken ct)
    {
        using var key = Registry.LocalMachine.OpenSubKey(EnvKey, writable: false);
        var current = key?.GetValue("Path", "", RegistryValueOptions.DoNotExpandEnvironmentNames) as string ?? "";
        // An absent entry counts as success because there is nothing to undo.
        if (!PathVariable.Contains(current, dir)) return true;
        var updated = PathVariable.Remove(current, dir);
        var changed = await _exec.RunAsync($"시스템 PATH에서 제거: {dir}", _ =>
        {
            using var k = Registry.LocalMachine.OpenSubKey(EnvKey, writable: true)
                          ?? throw new InvalidOperationException("환경 변수 레지스트리를 열 수 없습니다");
            k.SetValue("Path", updated, RegistryValueKind.ExpandString);
            return Task.CompletedTask;
        }, ct).ConfigureAwait(false);
        if (changed && !_exec.DryRun) BroadcastEnvironmentChange();
        return changed;
    }

    // ---------------------------------------------------------------- 서비스

    private async Task StopServiceIfRunningAsync(CancellationToken ct)
    {
        if (IsReleaseCandidate || !ServiceExists()) return;
        await _exec.RunAsync("서비스 중지", _ =>
        {
            using var sc = new ServiceController(ServiceName);
            // Stop is sent only when the service is not already stopped or stopping. The wait
            // allows 30 s, and WaitForStatus throws on timeout. The outcome of this step does not
            // feed into ok.
            if (sc.Status is not (ServiceControllerStatus.Stopped or ServiceControllerStatus.StopPending))
                sc.Stop();
            sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
            return Task.CompletedTask;
        }, ct).ConfigureAwait(false);
    }

    /// <summary>Zennerix 서비스가 지금 돌고 있는지.</summary>
    private static bool ServiceRunning()
    {
        if (!ServiceExists()) return false;
        using var sc = new ServiceController(ServiceName);
        // StartPending counts as running, so a service that was still starting is also restarted
        // after install.
        return sc.Status is ServiceControllerStatus.Running or ServiceControllerStatus.StartPending;
    }

    /// <summary>Zennerix 서비스가 이 PC에 등록돼 있는지.</summary>
    public static bool ServiceExists()
    {
        try { return ServiceController.GetServices().Any(s => { using (s) return s.ServiceName == ServiceName; }); }
        // A host without the Windows service manager (Mono) has no service registered.
        catch (NotImplementedException) { return false; }
    }

    /// <summary>시스템 환경 변수가 바뀌었음을 열려 있는 창들에 알린다.</summary>
    private static void BroadcastEnvironmentChange()
    {
        // 새로 여는 창부터 PATH가 반영되도록 환경 변경을 알린다 (실패해도 로그아웃하면 반영됨).
        _ = SendMessageTimeout(new IntPtr(0xFFFF), 0x001A, 0, "Environment", 0x0002, 5000, out _);
    }

    internal static bool MtrAssociationExists()
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"Software\Classes\" + MtrProgId);
        return key is not null;
    }

    internal static bool UrlAssociationExists()
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"Software\Classes\" + UrlScheme);
        return key is not null;
    }
}
