using DravoRia.Platform;

namespace DravoRia;

/// <summary>
/// 서버에 걸린 원격 조치를 **기다리지 않고** 받는 일.
/// 30초마다 한 번 서버에 물어 점검 요청과 걸린 원격 조치를 바로 받는다.
/// </summary>
public sealed class RemoteQuickService : BackgroundService
{
    private readonly ILogger<RemoteQuickService> _log;
    private readonly Zennerix.Core.Safety.IClock _clock = new Zennerix.Core.Safety.SystemClock();

    public static readonly TimeSpan Every = TimeSpan.FromSeconds(30);

    /// <summary>데이터 폴더(없으면 기본 위치)와 시작 뒤 첫 확인까지 쉬는 시간 — 시험에서 바꾼다.</summary>
    internal AgentPaths? Paths { get; init; }
    internal TimeSpan FirstWait { get; init; } = TimeSpan.FromSeconds(20);

    public RemoteQuickService(ILogger<RemoteQuickService> log) => _log = log;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var paths = Paths ?? new AgentPaths();
        // 서비스 기동 직후 — 네트워크가 자리 잡을 때까지 잠시 쉰다.
        await Task.Delay(FirstWait, stoppingToken).ConfigureAwait(false);
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // ① 서버가 보낸 점검 요청 ② 걸린 원격 조치의 동의.
                var reason = await Agent.Platform.RemoteAgent.QuickCheckAsync(paths, _clock, stoppingToken).ConfigureAwait(false);
                if (reason is not null) _log.LogInformation("원격 조치 바로 받음: {Result}", reason);
                await Agent.Platform.RemoteAgent.ProcessConsentsAsync(paths, _clock, stoppingToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            { _log.LogWarning(ex, "원격 조치 빠른 확인 실패 (30초 뒤 다시)"); }
            // Waits after every round, failed or not, so rounds are 30 seconds plus the round's
            // own time apart.
            await Task.Delay(Every, stoppingToken).ConfigureAwait(false);
        }
    }
}
