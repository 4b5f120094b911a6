using System.Management;
using Zennerix.Core.Diagnostics;
using Zennerix.Core.Planning;
using Zennerix.Core.Safety;
using Microsoft.Win32;

namespace DravoRia.Platform;

/// <summary>
/// 최초 1회 시스템 복원 지점을 만든다. 실패하면 false를 돌려준다 — 사전 체크포인트는
/// 모든 조치의 되돌림(undo)과 동일본이 아니라 엔진의 Plan.Checkpoint가 줄 수 없는 보충선일 뿐이다. 먼저 켜는 건
/// 운영체제의 시스템 보호이고, 빈도 제한은 실행 중에만 풀었다가 되돌린다.
/// </summary>
public sealed class WindowsRestorePoints : IRestorePoints
{
    private const string FreqKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore";
    private const string FreqValue = "SystemRestorePointCreationFrequency";

    private readonly IChangeExecutor _exec;
    private readonly AgentPaths _paths;
    private bool _done;

    public WindowsRestorePoints(IChangeExecutor exec, AgentPaths paths)
    { _exec = exec; _paths = paths; }

    public async Task<bool> CreateAsync(string description, CancellationToken ct)
    {
        // Per instance, after one success every later call returns true without creating another
        // point.
        if (_done) return true;
        var enabled = await _exec.RunAsync($"시스템 보호 켜기 ({_paths.SystemDrive}, 이미 켜져 있으면 변화 없음)", _ =>
        {
            using var sr = new ManagementClass(@"\\.\root\default", "SystemRestore", null);
            var p = sr.GetMethodParameters("Enable");
            p["Drive"] = _paths.SystemDrive + "\\";
            using var r = sr.InvokeMethod("Enable", p, null);
            // A missing ReturnValue, or one that yields no number, is treated as code 1, a
            // failure.
            var code = Units.ToLongOrNull(r?["ReturnValue"]) ?? 1;
            if (code != 0) throw new InvalidOperationException($"시스템 보호를 켜지 못했습니다 (코드 {code}). 그룹 정책으로 막혀 있을 수 있습니다");
            return Task.CompletedTask;
        }, ct).ConfigureAwait(false);
        // If enabling fails, no restore point is attempted, and the next call starts again from
        // enabling.
        if (!enabled) { _done = false; return false; }

        var code = 1u;
        var ok = await _exec.RunAsync("복원 지점 만들기", _ =>
        {
            object? saved = null;
            // If the key is absent, the frequency limit is left untouched and creation is still
            // attempted.
            using var key = Registry.LocalMachine.OpenSubKey(FreqKey, writable: true);
            try
            {
                // 24시간 빈도 제한(기본)을 실행 동안만 0으로 풀어 두고, finally에서 원래 값으로 돌린다.
                saved = key?.GetValue(FreqValue);
                key?.SetValue(FreqValue, 0, RegistryValueKind.DWord);
                using var sr = new ManagementClass(@"\\.\root\default", "SystemRestore", null);
                var p = sr.GetMethodParameters("CreateRestorePoint");
                p["Description"] = description;
                p["RestorePointType"] = 12u;   // MODIFY_SETTINGS
                p["EventType"] = 100u;         // BEGIN_SYSTEM_CHANGE
                using var r = sr.InvokeMethod("CreateRestorePoint", p, null);
                code = (uint)(Units.ToLongOrNull(r?["ReturnValue"]) ?? 1);   // 0이 아닐 때 던진다
                if (code != 0) throw new InvalidOperationException($"복원 지점 생성 실패 (코드 {code})");
            }
            finally
            {
                if (key != null)
                {
                    // A value that did not exist before is deleted rather than left at 0, so no
                    // trace of the override remains.
                    if (saved == null) key.DeleteValue(FreqValue, throwOnMissingValue: false);
                    else key.SetValue(FreqValue, saved, RegistryValueKind.DWord);
                }
            }
            return Task.CompletedTask;
        }, ct).ConfigureAwait(false);
        _done = ok;   // 실패했으면 다음 호출에서 다시 시도한다
        return ok;
    }
}
