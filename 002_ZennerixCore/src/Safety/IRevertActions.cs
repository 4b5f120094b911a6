/*
 * Declares the asynchronous actions that undo changes found by change tracking. Every action takes
 * a CancellationToken and returns its result as a string.
 */
using Zennerix.Core.Changes;

namespace Zennerix.Core.Safety;

/// <summary>변경 추적이 찾은 변경을 되돌리는 동작 (RevertCatalog 의 RevertWay 마다 하나).</summary>
public interface IRevertActions
{
    Task<string> DisableStartupAsync(StartupEntry e, CancellationToken ct);
    Task<string> DisableTaskAsync(string path, CancellationToken ct);
    Task<string> SetServiceStartAsync(string name, string startMode, CancellationToken ct);
    /// <summary>
    /// RestoreSettingAsync receives the baseline ConfigState along with the key and value to
    /// restore.
    /// </summary>
    Task<string> RestoreSettingAsync(string key, string value, ConfigState baseline, CancellationToken ct);
    Task<string> RemoveExclusionAsync(string item, CancellationToken ct);
    Task<string> RollbackDriverAsync(DriverEntry current, CancellationToken ct);
    Task<string> UninstallProgramAsync(ProgramEntry p, bool allowInteractive, CancellationToken ct);
    Task<string> InstallVersionAsync(string name, string version, CancellationToken ct);
    /// <summary>
    /// The update to remove is named by its KB id, together with a number of pause days.
    /// </summary>
    Task<string> UninstallUpdateAsync(string kb, int pauseDays, CancellationToken ct);
}
