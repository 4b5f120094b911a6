using System.Diagnostics;
using Zennerix.Core.Insight;
using Zennerix.Core.Remediation;
using Zennerix.Core.Simple;

namespace DravoRia.Gui;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// 실행 하나의 맥락 — 과정창 출력·확인·입력·진행바·중지·모의 실행 여부. <see cref="RunAsync"/> 가 실행마다 새로 만든다.
    /// </summary>
    internal sealed record Ctx(Action<string> Echo, Func<string, bool> Confirm, Func<string, string?> Ask,
        Action<int?, string> Progress, CancellationToken Ct, bool DryRun);

    /// <summary>
    /// 기능 하나를 실행한다 — 한 번에 하나만, 잠긴 조치는 다시 하지 않고, 실행은 조치 일지에 남긴다.
    /// <paramref name="dry"/> 가 null 이면 화면의 모의 실행 설정을 따른다. <paramref name="gate"/> 는 잠금 이름("auto:항목" 등).
    /// </summary>
    private async Task RunAsync(string title, Func<Ctx, Task> run, bool? dry = null, string? gate = null)
    {
        // 작업 중이면 새 작업을 받지 않는다.
        if (_cts is not null) return;
        var isDry = dry ?? _dryRun.Checked;
        var runId = Guid.NewGuid().ToString("N");
        // 이미 실행해 잠긴 조치 — 다시 점검하기 전에는 같은 조치를 되풀이하지 않는다.
        if (gate is not null && Remedy.Locked(CurrentRemedy(), gate))
        {
            var text = Remedy.LockedText(title);
            Echo(text);
            Journal(title, gate, isDry, RunJournal.Locked, null, false, 0, CurrentRemedy()?.Id ?? "", [text], runId);
            return;
        }

        var cts = _cts = new CancellationTokenSource();
        var lines = new List<string>();
        _runLines = lines;
        foreach (var b in _actions) b.Enabled = false;
        _cancel.Enabled = true;
        SetProgress(null, title);
        var ctx = new Ctx(Echo, Confirm, Ask, SetProgress, cts.Token, isDry);
        JournalStart(title, gate ?? "", isDry, runId);
        MenuGuide.RecordUse(_paths.LogDir, title, _clock.Now);
        var logSize = ChangeLogSize();
        var acted = Attempts(CurrentRemedy());
        var watch = Stopwatch.StartNew();
        string result = RunJournal.Done;
        string? error = null;
        Echo("");
        Echo("▶ " + title + (isDry ? " (모의 실행)" : ""));
        try
        {
            // 화면이 멈추지 않도록 작업은 화면 스레드 밖에서 돈다 (대화창은 Invoke 로 화면 스레드에서).
            await Task.Run(() => run(ctx), cts.Token);
            Echo("■ 완료: " + title);
        }
        catch (OperationCanceledException)
        {
            result = RunJournal.Stopped;
            Echo("■ 중지했습니다: " + title);
        }
        catch (Exception e)
        {
            result = RunJournal.Failed;
            // 형식 초기화 실패(예: 서명 키를 읽지 못함)는 안쪽 이유를 보인다.
            error = (e is TypeInitializationException { InnerException: { } inner } ? inner : e).Message;
            Echo("■ 오류: " + error);
        }
        finally
        {
            bool changed = ChangeLogSize() != logSize;
            var session = CurrentRemedy();
            // 실제로 실행한 잠금 조치는 조치 세션에 남긴다 — 다시 점검(Verify)이 풀 때까지 잠긴다.
            // 취소·오류·모의 실행이거나, 아무것도 바꾸거나 기록하지 않았으면(확인 창에서 거절) 잠그지 않는다.
            if (gate is not null && result == RunJournal.Done && !isDry && session is not null
                && (changed || Attempts(session) > acted))
            {
                session.Runs[gate] = session.Runs.GetValueOrDefault(gate) + 1;
                SaveRemedy(session);
            }
            List<string> copy;
            lock (lines) copy = [.. lines];
            Journal(title, gate ?? "", isDry, result, error, changed, watch.Elapsed.TotalSeconds, session?.Id ?? "", copy, runId);
            _runLines = null;
            _cts = null;
            cts.Dispose();
            foreach (var b in _actions)
                if (!b.IsDisposed) b.Enabled = !_locked.Contains(b);
            _cancel.Enabled = false;
            _busy.Style = ProgressBarStyle.Continuous;
            _busy.Value = 0;
            _pct.Text = "";
            _running.Text = "대기 중";
        }
        await RefreshStatusAsync();
    }

    /// <summary>조치 세션에 남은 조치 시도 수 — 실행이 무엇을 했는지 보는 데 쓴다.</summary>
    private static int Attempts(RemedySession? s) => s?.Items.Sum(i => i.Attempts.Count) ?? 0;

    /// <summary>화면 스레드에서 실행하고 값을 돌려받는다 (다른 스레드의 작업이 대화창을 띄울 때).</summary>
    private T Invoke<T>(Func<T> f) => InvokeRequired ? (T)base.Invoke(f)! : f();

    /// <summary>메뉴 한 칸(페이지)과 그 기능들을 등록한다.</summary>
    private void Section(string title, params (string, Func<Ctx, Task>)[] items) =>
        _sections.Add((title, IconFor(title), items));

    /// <summary>기능 제목으로 등록된 기능을 찾는다 (예전 제목도 지금 제목으로 바꿔 찾음).</summary>
    internal (string, Func<Ctx, Task>) FindAction(string title)
    {
        var name = SafetyMenu.Canon(title);
        var hit = _sections.SelectMany(s => s.Items).First(i => i.Item == name);
        return (hit.Item, hit.Action);
    }
}
