using Zennerix.Core.Safety;

namespace DravoRia.Platform;

/// <summary>
/// 임시 폴더에서 오래된 파일만 지운다. 지우기는 변경 실행기를 거쳐 기록되고(모의 실행이면 지우지 않음),
/// 링크는 따라가지 않으며, 쓰는 중이라 잠긴 파일은 건너뛴다. 보호 폴더(사용자 프로필·Windows·데이터 폴더 등)와
/// 드라이브 루트는 정리 대상으로 받지 않고, 정리하는 폴더 안에 보호 폴더가 있으면 그 아래는 건드리지 않는다.
/// </summary>
public sealed class TempCleaner(IChangeExecutor exec, IClock clock, IReadOnlyList<string> protectedRoots)
{
    /// <summary>dir 아래에서 마지막 수정이 days 일보다 오래된 파일을 지우고, 지운 바이트 수를 돌려준다.</summary>
    public async Task<long> RemoveOldFilesAsync(string dir, int days, CancellationToken ct)
    {
        if (!Directory.Exists(dir)) return 0;
        var title = $"임시 파일 정리: {dir} ({days}일 지난 파일)";
        if (!SafePaths.IsSafeTempPath(dir, protectedRoots))
        {
            exec.Note(title, "건너뜀: 보호 폴더이거나 드라이브 루트·링크");
            return 0;
        }
        var full = SafePaths.Norm(dir);
        // 정리할 폴더 안쪽에 있는 보호 폴더(예: 임시 폴더 아래 데이터 폴더)는 통째로 뺀다.
        var inside = protectedRoots.Where(r => !string.IsNullOrWhiteSpace(r)).Select(SafePaths.Norm)
            .Where(r => SafePaths.IsUnder(r, full)).ToList();
        // LastWriteTime 은 현지 시각이므로 기준도 현지 시각(clock.Now)으로 잡는다.
        var cutoff = clock.Now.AddDays(-days);
        long freed = 0;
        await exec.RunAsync(title, c =>
        {
            foreach (var f in SafePaths.EnumerateFilesNoLinks(full))
            {
                c.ThrowIfCancellationRequested();
                try
                {
                    if (f.LastWriteTime >= cutoff || inside.Any(r => SafePaths.IsUnder(f.FullName, r))) continue;
                    var size = f.Length;
                    f.Delete();
                    freed += size;
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }   // 사용 중·권한 없음 → 다음에
            }
            return Task.CompletedTask;
        }, ct).ConfigureAwait(false);
        return freed;
    }
}
