namespace Zennerix.Core.Safety;

/// <summary>시스템을 바꾸는 모든 일이 지나가는 길 — 기록을 남기고, 모의 실행이면 아무것도 하지 않는다.</summary>
public interface IChangeExecutor
{
    bool DryRun { get; }

    /// <summary>바꾸지 않고 기록만 남긴다.</summary>
    void Note(string title, string result);

    /// <summary>
    /// 바꾸는 일 하나를 실행하고 결과를 기록한다. 성공하면 true, 실패하면 false (예외는 기록하고 삼킨다;
    /// 취소만 그대로 던진다). 모의 실행이면 실행하지 않고 기록만 남기고 true.
    /// </summary>
    Task<bool> RunAsync(string title, Func<CancellationToken, Task> action, CancellationToken ct = default);
}

public sealed class ChangeExecutor(CsvChangeLog log, bool dryRun = false, Action<string>? echo = null) : IChangeExecutor
{
    public bool DryRun => dryRun;

    public void Note(string title, string result)
    {
        log.Write(title, result, dryRun);
        echo?.Invoke($"{title}: {result}");
    }

    public async Task<bool> RunAsync(string title, Func<CancellationToken, Task> action, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        if (dryRun)
        {
            Note(title, "모의 (실행 안 함)");
            return true;
        }
        try
        {
            await action(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            Note(title, "취소됨");
            throw;
        }
        catch (Exception ex)
        {
            Note(title, "실패: " + ex.Message);
            return false;
        }
        // 작업 한 줄의 끝은 "완료" 또는 "실패: …" — 월간 보고서가 이 두 말로 완료·실패 건수를 센다.
        Note(title, "완료");
        return true;
    }
}
