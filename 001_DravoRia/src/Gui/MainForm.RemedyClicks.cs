using System.Security.Cryptography;
using System.Windows.Forms;
using DravoRia;
using Zennerix.Core.Changes;
using Zennerix.Core.Diagnostics;
using Zennerix.Core.Incidents;
using Zennerix.Core.Knowledge;
using Zennerix.Core.Remediation;
using Zennerix.Core.Updates;
using DravoRia.Platform;

namespace DravoRia.Gui;

public sealed partial class MainForm : Form
{
    /// <summary>선택한 조치 항목을 따라하기로 안내한 뒤 문제 해결 화면을 다시 그린다.</summary>
    private async void GuideSelectedClick(object? sender, EventArgs e)
    {
        // The key is copied so the work uses the item selected at click time, even if the
        // selection changes while it runs.
        var k = _selRemedy;
        if (k == null) return;
        await RunAsync("따라하기", c => GuideAsync(c, k), false, "guide:" + k);
        ShowPage(RemedyPage);
    }

    /// <summary>선택한 조치 항목을 조치했음으로 표시하고, 그 항목 때문에 열어 둔 창을 닫는다.</summary>
    private async void DoneSelectedClick(object? sender, EventArgs e)
    {
        var k = _selRemedy;
        if (k == null) return;
        await RunAsync("조치했음 표시", async c =>
        {
            await MarkDoneAsync(c, k);
            var opened = _remedyWindows;
            if (opened != null)
            {
                // Cleared before the await, so anything running while the windows close finds no
                // list and does not close them a second time.
                _remedyWindows = null;
                await CloseOpenedAsync(c, opened);
            }
        }, null, "done:" + k);
        ShowPage(RemedyPage);
    }

    /// <summary>선택한 조치 항목에 맞는 설정 도우미(없으면 부팅 적용)를 실행한다.</summary>
    private async void HelperSelectedClick(object? sender, EventArgs e)
    {
        var k = _selRemedy;
        if (k == null) return;
        var item = CurrentRemedy()?.Items.FirstOrDefault(x => x.Key == k);
        // No matching item, a boot item, or an item with no helper kind all take the boot apply
        // path.
        var hk = item == null || IsBootItem(item) ? null : HelperKind(item);
        if (hk == null)
        {
            await RunAsync(BootApplyTitle, c => BootFromRemedyAsync(c, k), null, "helper:" + k);
        }
        else
        {
            var title = hk switch
            {
                "load" => LoadTitle,
                "move" => MoveTitle,
                "browser" => BrowserTitle,
                "restart" => RestartTitle,
                _ => "설정 도우미: " + SettingHelper.KindTitle(hk),
            };
            await RunAsync(title, c => HelperFromRemedyAsync(c, k, hk), null, "helper:" + k);
        }
        ShowPage(RemedyPage);
    }

    /// <summary>선택한 조치 항목의 설정 도우미 변경(없으면 부팅 변경)을 되돌린다.</summary>
    private async void RevertSelectedClick(object? sender, EventArgs e)
    {
        var k = _selRemedy;
        // Runs even with nothing selected: a null key gives a null item, which falls back to the
        // boot revert.
        var item = k == null ? null : CurrentRemedy()?.Items.FirstOrDefault(x => x.Key == k);
        var hk = item == null || IsBootItem(item) ? null : HelperKind(item);
        if (hk == null)
            await RunAsync(BootRevertTitle, BootRevertAsync, null, null);
        else
            await RunAsync(HelperRevertTitle, c => HelperRevertAsync(c, hk), null, null);
        ShowPage(RemedyPage);
    }

    /// <summary>단계 버튼: 해당 단계로 옮기고 선택을 풀어 문제 해결 화면을 다시 그린다.</summary>
    private EventHandler RemedyStepClick(int step) => (_, _) =>
    {
        _remedyStep = step;
        // The selection is dropped so no item from the previous step stays selected.
        _selRemedy = null;
        ShowPage(RemedyPage);
    };

    /// <summary>문제 해결 화면의 작업 버튼: 실행 후 아직 그 화면이면 다시 그린다.</summary>
    private EventHandler RemedyRunClick(string text, Func<Ctx, Task> run, string? gate) => async (_, _) =>
    {
        await RunAsync(text, run, null, gate);
        // The user may have left this page while the task ran, so redraw only if it is still
        // shown.
        if (_current == RemedyPage) ShowPage(RemedyPage);
    };

    /// <summary>문제 해결 단계별 주 동작(자동 일괄·따라하기 후속·재점검·보고서·점검).</summary>
    private EventHandler RemedyActionClick(string action) => async (_, _) =>
    {
        switch (action)
        {
            case "auto":
                await RunAsync(AutoBatchTitle, AutoBatchAsync, null, "batch");
                break;
            case "guide":
                // Set before running so the redraw afterwards shows step 3.
                _remedyStep = 3;
                await RunAsync(FollowUpTitle, FollowUpAsync, null, "followup");
                break;
            case "verify":
                await RunAsync("다시 점검해서 결과 확인", VerifyRemedyAsync, null, null);
                break;
            case "report":
                await RunAsync(ReportPage, c =>
                {
                    OpenRemedyReport(c, CurrentRemedy());
                    return Task.CompletedTask;
                }, null, null);
                break;
            default:
                // Every unknown action also resets to step 1 and runs a fresh check.
                _remedyStep = 1;
                await RunAsync("지금 점검", DiagnoseAsync, null, null);
                break;
        }
        if (_current == RemedyPage) ShowPage(RemedyPage);
    };

    /// <summary>조치 항목과 같은 유형의 열린 사건에 사용자 조치 메모를 남긴다. 메모가 비면 기본 문구.</summary>
    private static bool AddDoneNote(IncidentFile f, RemedyItem item, string note)
    {
        // Only the first open incident of the item's type gets the note; with none open, nothing
        // is written and false is returned.
        var open = f.Items.FirstOrDefault(x => x.IsOpen && x.TypeId == item.KbId);
        if (open != null)
            return IncidentEngine.AddNote(f, open.Id, note.Trim().Length > 0 ? note : "사용자가 직접 조치함", DateTime.UtcNow, true);
        return false;
    }
}
