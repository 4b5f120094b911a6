using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using DravoRia.Platform;
using Zennerix.Core.Remediation;
using Zennerix.Core.Results;

namespace DravoRia.Gui;

public sealed partial class MainForm : Form
{
    private void BuildRemedyPage()
    {
        const int Margin = 28, Bottom = 70;
        var top = H(ContentTop, "선택한 항목 조치",
            "위험 → 의미가 있어서 자동으로 건드리기 어려운 항목 → 지원되지만 꺼야 할 수도 있는 항목 순으로 정렬했습니다. 조치 전에 의도 기록과 rollback(백업) 경로를 먼저 만듭니다.");

        // Captured once when the page is built. The closures below see this value, not later
        // changes to the backup state.
        bool ready = BackupReady();

        const int ListWidth = IncidentListWidth;
        // The list fills the space from below the header down to Bottom + Margin above the form's
        // bottom edge.
        var list = RemedyListBox(Margin, top.Bottom + 10, ListWidth,
            Height - Margin - Bottom - (top.Bottom + 10));

        var detail = new TextBox
        {
            Left = Margin + ListWidth + 14, Top = top.Bottom + 10,
            Width = Width - 2 * Margin - ListWidth - 14,
            Height = Height - Margin - Bottom - (top.Bottom + 10), Multiline = true,
            ReadOnly = true, BorderStyle = BorderStyle.None, ScrollBars = ScrollBars.Vertical,
            BackColor = Color.White, Font = new Font(Font.FontFamily, 10.5f),
            Text = PickRemedy
        };
        _remedyCard.Controls.Add(detail);

        var buttonY = Height - 64;
        var bAuto = ActionButton("추천대로 자동 조치", buttonY, primaryButton: true);
        bAuto.Visible = false;
        var bOpen = ActionButton("설정 열기", buttonY); bOpen.Left = 500;
        bOpen.Visible = false;
        var bDone = ActionButton("조치했음 표시", buttonY); bDone.Left = 660;
        bDone.Visible = false;
        var bGuide = ActionButton("따라하기 (단계별)", buttonY); bGuide.Visible = false;
        var bBoot = ActionButton("쉽게 하기…", buttonY); bBoot.Visible = false;
        bBoot.Left = 488;
        var bBootUndo = ActionButton("되돌리기…", buttonY); bBootUndo.Visible = false;
        bGuide.Click += GuideSelectedClick;
        bDone.Click += DoneSelectedClick;
        bBoot.Click += HelperSelectedClick;
        bBootUndo.Click += RevertSelectedClick;

        void SelectItem()
        {
            if (list.SelectedItems.Count == 0)
            {
                return;
            }

            // Every list row is expected to carry its remedy key as a string Tag.
            _selRemedy = (string)list.SelectedItems[0].Tag!;
            var item = CurrentRemedy()?.Items.FirstOrDefault(x => x.Key == _selRemedy);
            if (item is null)
            {
                return;
            }

            // A multiline TextBox breaks lines only on CRLF.
            string nl = "\r\n";
            detail.Text = $"[{StatusText.Korean(item.Before)}] {item.Area} · {item.Item}{nl}"
                          + $"조치 전 값: {item.BeforeValue}{nl}"
                          + (item.Summary.Length > 0 ? $"{nl}{item.Summary}{nl}" : "") + nl
                          + "■ 조치 방법: " + Remedy.GroupText(item, IsBootItem(item) || HelperKind(item) is not null)
                          + (item.Kind == RemedyKind.Auto
                              ? $" — Zennerix가 '{item.FixTitle}'을(를) 실행합니다 (실행 전 확인, 모두 기록){nl}"
                              : $" — 아래 순서대로 직접 조치한 뒤 [조치했음 표시]{nl}")
                          + string.Concat(item.Steps.Select((t, n) => $"  {n + 1}. {t}{nl}"))
                          + (item.SettingsUri.Length > 0
                              ? $"  → [{item.SettingsLabel}] 버튼으로 해당 Windows 화면을 엽니다.{nl}"
                              : "") + nl
                          + "■ 상태: " + Remedy.StateText(item.State)
                          + (item.ActedAt is { } g ? $"{nl}  조치: {item.ActionNote} ({item.ActedBy}, {g:MM-dd HH:mm})" : "")
                          + (item.After is { } a ? $"{nl}  다시 점검: [{StatusText.Korean(a)}] {item.AfterValue}" : "");
            // A verified item shows no auto, settings or done button.
            bool open = item.State != RemedyState.Resolved;
            bAuto.Visible = item.Kind == RemedyKind.Auto && open && item.State != RemedyState.AutoFailed;
            bOpen.Visible = item.SettingsUri.Length > 0 && open;
            bOpen.Text = item.SettingsLabel.Length > 0 ? item.SettingsLabel : "설정 열기";
            bOpen.Left = bAuto.Visible ? bAuto.Right + 12 : 500;
            bDone.Visible = open && (item.Kind == RemedyKind.User || item.State == RemedyState.AutoFailed);
            // bDone follows the rightmost visible button: after bOpen, else after bAuto, else at
            // 500.
            bDone.Left = bOpen.Visible ? bOpen.Left + bOpen.PreferredSize.Width + 12 : bAuto.Visible ? bAuto.Right + 12 : 500;

            // '할 일 없음' — 조치 버튼을 숨기고 이유만 보인다.
            bool none = Remedy.IsNoAction(item);
            bGuide.Visible = false;
            bDone.Text = "조치했음 표시";
            if (none)
            {
                bAuto.Visible = bOpen.Visible = bDone.Visible = false;
                detail.Text += $"{nl}{nl}■ " + Remedy.NoActionText(item);
            }

            bool boot = IsBootItem(item);
            // Boot items take precedence, so a boot item never gets a helper kind.
            string? help = boot ? null : HelperKind(item);
            bBoot.Visible = (boot || help is not null) && open && !none;
            // This ignores open and none, so [되돌리기] still appears for a verified item while a
            // recorded change is active.
            bBootUndo.Visible = boot
                ? new BootCenter(_paths, _clock, true, _ => { }).Active().Count > 0
                : help is not null && new SettingCenter(_paths, _clock, true, _ => { }).Active().Any(x => x.Kind == help);
            bBoot.Text = HelperButton(help ?? "");
            if (help is not null && !none)
            {
                // The helper button takes the slot of the settings button.
                bOpen.Visible = false;
                bBoot.Left = bAuto.Visible ? bAuto.Right + 12 : 500;
                bBootUndo.Left = bBoot.Left + bBoot.PreferredSize.Width + 12;
                bDone.Left = (bBootUndo.Visible ? bBootUndo.Right : bBoot.Right) + 12;
                detail.Text += $"{nl}{nl}■ 쉽게 하기: [{bBoot.Text}]를 누르면 무엇을 바꾸는지 보여 주고, 승인하면 Zennerix 가 바꿉니다. "
                    + "바꾸기 전 값을 저장해 [되돌리기]로 언제든 원래대로." +
                    (help == "load"
                        ? $"{nl}  · 창 닫기만 요청 (저장 여부는 프로그램이 물어봄) · 강제 종료 없음 · Windows·백신은 목록에 없음"
                        : "") +
                    (help == "uac"
                        ? $"{nl}  · PC 를 다시 시작해야 적용 · 회사 정책으로 꺼 둔 PC 는 IT 담당자 확인"
                        : "") +
                    (help == "move"
                        ? $"{nl}  · 큰 파일을 D: 같은 다른 내장 드라이브로 옮김 (지우지 않음) · 메일·가상 디스크 파일은 제외"
                        : "") +
                    (help == "browser"
                        ? $"{nl}  · 캐시만 비움 — 방문 기록·로그인·암호·즐겨찾기 그대로 · 브라우저를 닫고 하세요"
                        : "") +
                    (help == "changes"
                        ? $"{nl}  · 변경 추적의 되돌리기 창이 열립니다: 의심 변경이 위에 나오고, 고른 것만 되돌림 · "
                        + "드라이버 롤백·업데이트 제거는 복원 지점 먼저 · '의심'은 추정이라 확정이 아님"
                        : "") +
                    (help == "restart"
                        ? $"{nl}  · 고른 시각에 다시 시작 (5분~24시간 안) · 그 시각에 열린 프로그램은 닫히니 미리 저장 · [되돌리기] = 예약 취소"
                        : "");
            }

            if (boot)
            {
                bOpen.Visible = false;
                bBootUndo.Left = bBoot.Right + 12;
                // 488 is bBoot's default Left, so bDone keeps the same spacing when bBoot is
                // hidden.
                bDone.Left = (bBootUndo.Visible ? bBootUndo.Right : bBoot.Visible ? bBoot.Right : 488) + 12;
            }

            // '직접 하기'만 있는 항목 → '따라하기'로 바로.
            if (open && none is false && !boot && help is null && item.Kind == RemedyKind.User && item.Steps.Count > 0)
            {
                bGuide.Visible = true;
                bGuide.Left = 500;
                bOpen.Left = bGuide.Right + 12;
                bDone.Left = (bOpen.Visible ? bOpen.Left + bOpen.PreferredSize.Width : bGuide.Right) + 12;
                detail.Text += $"{nl}{nl}■ 쉽게 하기: [따라하기 (단계별)]를 누르면 위 순서를 한 단계씩 크게 보여 주고, "
                    + $"필요한 Windows 화면을 열어 줍니다. 다 하면 [다 했어요].{nl}"
                    + "  · Zennerix 는 이 항목을 대신 바꾸지 않습니다 (직접 확인이 필요한 항목) · 결과는 [다시 점검해서 결과 확인]에서 실제 값으로 판정";
            }

            if (boot && !none)
            {
                detail.Text += $"{nl}{nl}■ 쉽게 하기: [추천대로 자동 조치]를 누르면 시작 프로그램 목록이 나옵니다. "
                    + $"'끄기 추천'이 체크된 그대로 [체크한 것 끄기] → 승인하면 끝.{nl}"
                    + "  · 백신·Windows·장치 도구는 끄지 않습니다 (목록에 없음) · 프로그램은 지우지 않습니다 · [되돌리기]로 언제든 원래대로";
            }
        }

        void UpdateLocks()
        {
            string? key = _selRemedy;
            if (key is null)
            {
                return;
            }

            foreach (var (button, prefix) in new[]
            {
                (bAuto, "auto:"), (bGuide, "guide:"), (bDone, "done:"), (bBoot, "helper:")
            })
            {
                // The lock key is the prefix plus the item key, e.g. "auto:" + key. It must match
                // the key passed to RunAsync for that action.
                bool locked = Remedy.Locked(CurrentRemedy(), prefix + key);
                button.Enabled = !locked;
                if (locked)
                {
                    _locked.Add(button);
                }
                else
                {
                    _locked.Remove(button);
                }

                // The suffix is stripped before being re-added, so repeated selections never stack
                // it and unlocking removes it.
                button.Text = button.Text.Replace(" — 실행함 (다시 점검 후)", "") + (locked ? " — 실행함 (다시 점검 후)" : "");
                _lockTip.SetToolTip(button, locked ? Remedy.LockedText(button.Text) : "");
            }
        }

        void ShowHowTo()
        {
            string? key = _selRemedy;
            var item = key is null ? null : CurrentRemedy()?.Items.FirstOrDefault(x => x.Key == key);
            if (item is null)
            {
                return;
            }

            // This writes the kind onto the item itself unless NoHelper is set. Boot items get
            // "boot", and an empty string means no helper.
            if (item.HelperKind.Length == 0 && !item.NoHelper)
            {
                item.HelperKind = IsBootItem(item) ? "boot" : HelperKind(item) ?? "";
            }

            // The helper button label wins over the auto button label. Null means neither is
            // visible.
            string? action = bBoot.Visible ? bBoot.Text : bAuto.Visible ? bAuto.Text : null;
            detail.Text = AutoCoverage.HowTo(item, AutoCoverage.Way(item, ready), action);
        }

        // Order matters. ShowHowTo reads the button visibility and texts that SelectItem sets, and
        // UpdateLocks runs last so its lock suffix is added to those fresh texts.
        list.SelectedIndexChanged += (_, _) =>
        {
            SelectItem();
            ShowHowTo();
            UpdateLocks();
        };

        var bNow = ActionButton("지금 점검", Height - 44);
        bNow.Left = Margin;
        bNow.Click += async (_, _) => await RunAsync("지금 점검", DiagnoseAsync);

        var bRecheck = ActionButton("다시 점검해서 결과 확인", Height - 44);
        bRecheck.Left = Margin + 190;
        bRecheck.Click += async (_, _) =>
        {
            // Set before the re-check so the rebuilt page starts at step 1.
            _remedyStep = 1;
            await RunAsync("지금 점검", DiagnoseAsync);
            // The user may have left the page during the await, so it is only rebuilt if it is
            // still current.
            if (_current == RemedyPage)
            {
                ShowPage(RemedyPage);
            }
        };

        // '할 일 없음' — 추천할 조치가 없는 항목.
        bool NoRemedy(RemedyItem i) => RemedySteps.IsManual(i, ready) && FollowUp.IsDone(i);
        bool Manual(RemedyItem i) => RemedySteps.IsManual(i, ready);

        Task OpenReport(Ctx c)
        {
            OpenRemedyReport(c, CurrentRemedy());
            return Task.CompletedTask;
        }

        bAuto.Click += async (_, _) =>
        {
            // Copied before the await, so a selection change during the run does not change which
            // item is fixed.
            string? k = _selRemedy;
            if (k is null)
            {
                return;
            }

            // The last argument uses the same "auto:" key that UpdateLocks checks for this button.
            await RunAsync("자동 조치", c => AutoRemedyAsync(c, k), default, "auto:" + k);
            ShowPage(RemedyPage);
        };

        bOpen.Click += (_, _) =>
        {
            var item = CurrentRemedy()?.Items.FirstOrDefault(x => x.Key == _selRemedy);
            if (item is null || item.SettingsUri.Length == 0)
            {
                return;
            }

            Echo(item.SettingsLabel + ": 화면에서 직접 조치한 뒤 [조치했음 표시]를 누르세요.");
            // One OpenedWindows session is kept across clicks and reused until it is cleared.
            _remedyWindows ??= OpenedWindows.Begin();
            OpenPath(item.SettingsUri);
            _remedyWindows.Opened(item.SettingsUri);
        };
    }
}
