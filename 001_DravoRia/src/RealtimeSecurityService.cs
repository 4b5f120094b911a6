using System.Diagnostics.Eventing.Reader;
using DravoRia.Platform;
using Zennerix.Core.AI;
using Zennerix.Core.Safety;
using Zennerix.Core.Security;
using Microsoft.Extensions.Options;

namespace DravoRia;

/// <summary>
/// 보안 사건의 **실시간 감지**. 이벤트 로그 구독으로 신호가 들어오면 곧바로 판정하고,
/// 신호가 없어도 정해진 간격마다 판정한다. 판정 창은 직전 판정보다 2분 앞에서 시작해
/// 경계에 걸친 이벤트를 놓치지 않는다.
/// </summary>
public sealed class RealtimeSecurityService : BackgroundService
{
    private readonly ILogger<RealtimeSecurityService> _log;
    private readonly SecurityOptions _sec;
    private long _pendingTicks;

    /// <summary>구독할 이벤트 로그와 이벤트 id.</summary>
    public static readonly (string Log, string Ids)[] Subscriptions =
    [
        ("Security", "4625,4688,4720,4732,1102"),
        ("System", "7045,104"),
        ("Microsoft-Windows-PowerShell/Operational", "4104"),
        ("Microsoft-Windows-Windows Defender/Operational", "1116,1117,5001,5007"),
    ];

    /// <summary>신호가 있을 때 판정 사이의 최소 간격.</summary>
    public static readonly TimeSpan Debounce = TimeSpan.FromSeconds(8);
    /// <summary>신호가 없어도 이 간격마다 판정한다.</summary>
    public static readonly TimeSpan Fallback = TimeSpan.FromMinutes(15);

    public RealtimeSecurityService(ILogger<RealtimeSecurityService> log, IOptions<SecurityOptions> sec)
    { _log = log; _sec = sec.Value; }

    /// <summary>
    /// "7045,104" becomes "*[System[EventID=7045 or EventID=104]]". Spaces around ids are trimmed.
    /// </summary>
    public static string XPath(string ids)
        => "*[System[" + string.Join(" or ", ids.Split(',').Select(i => "EventID=" + i.Trim())) + "]]";

    protected override Task ExecuteAsync(CancellationToken stoppingToken) =>
        // The watch loop is a method of its own: its state holds EventLogWatcher, a type Mono
        // lacks, and loading it there would fail before this check could return.
        !_sec.Enabled || !OperatingSystem.IsWindows() ? Task.CompletedTask : WatchAsync(stoppingToken);

    private async Task WatchAsync(CancellationToken stoppingToken)
    {
        var paths = new AgentPaths();
        paths.Ensure();
        // The watchers are made and closed in their own methods and held here only as
        // IDisposable, so this loop compiles where the event-log types are missing (Mono).
        var watchers = Subscribe();
        _log.LogInformation("실시간 보안 감시 시작: 구독 {N}/{M}개 · 판정 간격 최소 {S}초", watchers.Count, Subscriptions.Length, Debounce.TotalSeconds);

        // Starting 10 minutes back means the first scan covers the 12 minutes before start. With
        // no signal, it runs about 5 minutes in, when the 15-minute fallback is reached.
        DateTime lastScan = DateTime.UtcNow.AddMinutes(-10);
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(2), stoppingToken).ConfigureAwait(false);
                var now = DateTime.UtcNow;
                long pending = Interlocked.Read(ref _pendingTicks);
                // Signals trigger at most one scan per 8 seconds. The 2-second tick adds up to 2
                // seconds of latency.
                bool flush = (pending != 0 && now - lastScan >= Debounce) || now - lastScan >= Fallback;
                if (!flush) continue;
                // Cleared before the scan, so signals arriving during the scan set it again and
                // cause another round.
                Interlocked.Exchange(ref _pendingTicks, 0);
                // 직전 판정보다 2분 앞에서 시작하는 겹치는 창이다.
                var since = lastScan.AddMinutes(-2);
                // Set before scanning, so a failed scan still waits out the interval. The next
                // window starts 2 minutes before this time.
                lastScan = now;
                try
                {
                    var made = await new AiCenter(paths, new SystemClock(), false, _ => { }).AutoScanAsync(since).ConfigureAwait(false);
                    foreach (var inc in made)
                    {
                        double delay = SecurityAi.DetectionDelaySeconds(inc, now);
                        _log.LogWarning("보안 사건 {Id} [{Level}] {Titles} · 감지 지연 {Delay:0}초",
                            inc.Id, inc.Level, string.Join(", ", inc.Signals.Select(s => s.Title).Distinct()), delay);
                        // 알림 여부는 사건 수준별 대상이 정한다.
                        if (SecurityAi.Audience(inc.Level).Notify)
                        {
                            var (t, b) = JudgePrompt.Alert(inc, inc.State == SecState.조치완료);
                            UserNotifier.Show(t, b, 60);
                        }
                    }
                }
                catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
                { _log.LogWarning(ex, "실시간 보안 판정 실패 (다음에 다시)"); }
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            // Runs on every exit path, so every started watcher is disposed.
            Unsubscribe(watchers);
        }
    }

    private List<IDisposable> Subscribe()
    {
        var watchers = new List<IDisposable>();
        foreach (var (log, ids) in Subscriptions)
        {
            try
            {
                var w = new EventLogWatcher(new EventLogQuery(log, PathType.LogName, XPath(ids)));
                w.EventRecordWritten += (_, e) =>
                {
                    // 핸들을 바로 닫는다. 본문은 쓰지 않고 들어온 시각만 남긴다.
                    e.EventRecord?.Dispose();
                    // Runs on the watcher's thread. The atomic store lets the loop read the latest
                    // tick, and 0 means no signal is pending.
                    Interlocked.Exchange(ref _pendingTicks, DateTime.UtcNow.Ticks);
                };
                w.Enabled = true;
                watchers.Add(w);
            }
            catch (Exception ex) when (ex is EventLogException or UnauthorizedAccessException or InvalidOperationException)
            {
                // 채널이 없거나 꺼져 있어도 정기 판정이 받쳐 준다.
                _log.LogInformation("실시간 구독 안 됨: {Log} ({Msg}) — {Min}분마다 판정으로 대신", log, ex.Message, Fallback.TotalMinutes);
            }
        }
        return watchers;
    }

    private static void Unsubscribe(List<IDisposable> watchers)
    {
        foreach (EventLogWatcher w in watchers) { try { w.Enabled = false; } catch (InvalidOperationException) { } w.Dispose(); }
    }
}
