using DravoRia.Platform;
using Zennerix.Core.Safety;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace DravoRia;

/// <summary>
/// 자동 백업 서비스 — SYSTEM 으로 상시 돌면서 한 시간마다 자동 백업
/// 조건을 확인한다. 알림은 로그인한 사용자 화면에 띄운다.
/// </summary>
public sealed class BackupService : BackgroundService
{
    private readonly Microsoft.Extensions.Logging.ILogger<BackupService> _log;
    private readonly IClock _clock = new SystemClock();

    public BackupService(Microsoft.Extensions.Logging.ILogger<BackupService> log) => _log = log;

    /// <summary>데이터 폴더(없으면 기본 위치)와 시작 뒤 첫 확인까지 기다리는 시간 — 시험에서 바꾼다.</summary>
    internal AgentPaths? Paths { get; init; }
    internal TimeSpan FirstWait { get; init; } = TimeSpan.FromMinutes(10);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // 시작 직후 10분은 기다린다 (재부팅·서비스 시작 폭주에 끼지 않게)
        try { await Task.Delay(FirstWait, stoppingToken); }
        catch (OperationCanceledException) { return; }

        var paths = Paths ?? new AgentPaths();
        while (!stoppingToken.IsCancellationRequested)
        {
            // A failed check is logged and retried after the hour's wait; once stopping has been
            // requested the exception is not caught here and ends ExecuteAsync.
            try
            {
                var c = new BackupCenter(paths, _clock, dryRun: false,
                    echo: m => _log.LogDebug("{Msg}", m),
                    safetyNotice: true);
                var r = await c.AutoTickAsync(
                    (title, text) =>
                    {
                        // 서비스(SYSTEM)라 메시지박스로 못 보여준다 —
                        // 로그인 중인 사용자 화면에 알림으로 내보낸다.
                        var shown = UserNotifier.Show(title, text, 60);
                        _log.LogInformation("백업 알림 [{Title}] {Text} (화면 표시: {Shown})",
                            title, text, shown ? "예" : "로그인한 사용자 없음");
                        return shown;
                    }, stoppingToken);
                // The two idle results are not logged, so an hour with nothing due writes nothing
                // at Information level.
                if (r != "꺼짐" && r != "기한 아님") _log.LogInformation("자동 백업 확인: {Result}", r);
            }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                _log.LogError(ex, "자동 백업 실패 (1시간 뒤 다시 확인)");
            }
            try { await Task.Delay(TimeSpan.FromHours(1), stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }
}
