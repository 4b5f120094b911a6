using System.Security.Cryptography;
using System.Windows.Forms;
using DravoRia;
using DravoRia.Gui;
using DravoRia.Platform;
using Microsoft.Win32;
using Zennerix.Core.AI;
using Zennerix.Core.Remote;

namespace Zennerix.Tests;

/// <summary>The window tests run alone: they back up HOME (the backup lock is one per process) and write the scratch registry.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class WindowTiles
{
    public const string Name = "창";
}

/// <summary>
/// The window's pages for issues 10–14, as a click reaches them: MainForm.ShowPage builds the page, and
/// the tile's own Func&lt;Ctx, Task&gt; (FindAction) runs with scripted answers to its confirm and input
/// questions, on a scratch data folder. MainForm needs an X display (.ci/run runs the tests under
/// xvfb-run); without DISPLAY these tests are skipped ([WindowFact]).
/// </summary>
[Collection(WindowTiles.Name)]
public sealed class WindowTilesTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "zx-window-" + Guid.NewGuid().ToString("N"));
    private readonly AgentPaths _p;
    private readonly MainForm _form;
    private readonly List<string> _out = [];
    private readonly List<string> _asked = [];
    private readonly bool _autoInstall;

    public WindowTilesTests()
    {
        _p = new AgentPaths(Path.Combine(_dir, "data"));
        // The test's awaits stay on the test runner's context: no message loop would run the window's.
        _autoInstall = WindowsFormsSynchronizationContext.AutoInstall;
        WindowsFormsSynchronizationContext.AutoInstall = false;
        _form = string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")) ? null! : new MainForm(_p);
    }

    public void Dispose()
    {
        _form?.Dispose();
        WindowsFormsSynchronizationContext.AutoInstall = _autoInstall;
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\StorageSense", false);
        File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "window-test.txt"));
        Directory.Delete(_dir, true);
    }

    /// <summary>Opens the page as its menu button does and returns every text it shows.</summary>
    private List<string> Open(string page)
    {
        _form.ShowPage(page);
        return Texts(_form).ToList();
    }

    private static IEnumerable<string> Texts(Control c) =>
        c.Controls.Cast<Control>().SelectMany(k => Texts(k).Prepend(k.Text));

    /// <summary>
    /// Runs the tile as its 실행 button does: off the window's thread (RunAsync's Task.Run), in real mode.
    /// Confirm answers <paramref name="yes"/>, Ask takes the answers in order.
    /// </summary>
    private Task Click(string tile, bool yes, params string[] answers)
    {
        var left = new Queue<string>(answers);
        var ctx = new MainForm.Ctx(_out.Add, q => { _asked.Add(q); return yes; },
            q => { _asked.Add(q); return left.Count > 0 ? left.Dequeue() : null; }, (_, _) => { }, default, false);
        var run = _form.FindAction(tile).Item2;
        return Task.Run(() => run(ctx));
    }

    // (10) 백업·복구: the page lists the safety menu; the backup wizard registers a folder target, backs up
    // HOME (the personal folders under Mono) and passes the restore drill; 파일 복원 then lists that backup.
    [WindowFact]
    public async Task Safety_page_backup_wizard_registers_backs_up_and_verifies_then_restore_lists_the_backup()
    {
        var shown = Open("백업·복구");
        Assert.Contains("백업 마법사 (처음 설정)", shown);
        Assert.Contains("파일 복원", shown);
        var target = Directory.CreateDirectory(Path.Combine(_dir, "usb")).FullName;
        File.WriteAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "window-test.txt"), "메모");

        // BackupWizardTitle is the old name of the wizard tile; FindAction maps it to the menu's title.
        await Click("백업 도우미 (등록 → 백업 → 복원 검증)", true, target);
        Assert.Contains("백업 대상 등록: " + target + " (ID ", string.Join("\n", _out));
        Assert.StartsWith("복원 검증 통과", _out.Single(l => l.StartsWith("복원 검증 ", StringComparison.Ordinal)));
        Assert.Equal("백업과 복원 검증까지 끝났습니다. 앞으로는 서비스가 주기적으로 복원 검증을 합니다.", _out[^1]);

        _out.Clear();
        await Click("파일 복원", true);   // the folder name is left empty: nothing is copied
        Assert.Contains(_out, l => l.TrimStart().StartsWith("Documents", StringComparison.Ordinal));
        Assert.Equal("취소했습니다.", _out[^1]);
    }

    // (11) 서버·클라우드 연결: the ConnectGuide card shows step 1 of 4; a pasted token that is no token
    // ends with the enrolment's own message and no connection is saved.
    [WindowFact]
    public async Task Connect_page_guide_starts_at_step_one_and_a_bad_token_saves_no_connection()
    {
        var shown = Open("서버·클라우드 연결");
        Assert.Contains("4단계 중 0단계 끝남 — 지금 할 단계: 1. 서버에 연결", shown);
        Assert.Contains("연결하기", shown);

        await Click("서버 연결 (원격)", false, "MTR1.not-a-token");   // "no .mtr file" → paste a token
        Assert.Contains("등록 파일·토큰 형식이 아닙니다 (콘솔 > PC 등록에서 새로 만드세요).", _out);
        Assert.StartsWith("원격 서버: 연결 안 됨", _out.Single(l => l.StartsWith("원격 서버", StringComparison.Ordinal)));
        Assert.Null(RemoteState.Load(RemoteAgent.StateFile(_p)));
    }

    // (12) 무료판 갱신: the page's subtitle is the licence state; a code that is no renewal code changes nothing.
    [WindowFact]
    public async Task Licence_page_shows_the_free_term_and_refuses_a_code_that_is_no_renewal_code()
    {
        var before = FreeLicense.Status(_p, DateTime.Now).Text;
        Assert.Contains(before + " · 갱신 때 설치 번호·버전만 보냅니다 (통계는 선택, 보낼 항목 확인 후 동의)", Open("무료판 갱신"));

        await Click("갱신 코드 넣기", true, "ABCD-1234");
        Assert.Equal(["갱신 코드 형식이 아닙니다 (MTRN1.로 시작해야 함)"], _out);
        Assert.Equal(before, FreeLicense.Status(_p, DateTime.Now).Text);
    }

    // (12)(13) 자산·업데이트: the update check stops at the embedded release keys (the window shows
    // "■ 오류: …KEY_ID…"); the app and Windows update tiles end in their own message where winget and the
    // Windows Update agent are missing, and nothing asks to install.
    [WindowFact]
    public async Task Updates_page_tiles_end_in_their_own_messages_without_the_Windows_tools()
    {
        Assert.Contains("Windows 업데이트 확인·설치", Open("자산·업데이트"));

        var e = await Assert.ThrowsAsync<CryptographicException>(() => Click("Zennerix 업데이트 확인", true));
        Assert.Contains("KEY_ID", e.Message);

        _out.Clear();
        await Click("앱 업데이트 확인·설치", true);
        Assert.StartsWith("winget(앱 설치 관리자)이 없거나", _out.Single());

        _out.Clear();
        await Click("Windows 업데이트 확인·설치", true);
        Assert.StartsWith("검색 실패: ", _out[^1]);
        Assert.Empty(_asked);
    }

    // (13) 장애조치 설정 도우미: 저장소 센스 켜기 writes the policy value and the helper's record shows it.
    [WindowFact]
    public async Task Helper_page_storage_sense_is_switched_on_and_recorded_for_undo()
    {
        Assert.Contains("저장소 센스 켜기", Open("장애조치 설정 도우미"));

        await Click("저장소 센스 켜기", true);
        using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\StorageSense\Parameters\StoragePolicy"))
            Assert.Equal(1, k?.GetValue("01"));

        _out.Clear();
        await Click("장애조치 설정 도우미 기록 보기", true);
        Assert.StartsWith("설정 도우미 기록 1건 (되돌릴 수 있는 것 1건)", _out[0]);
    }

    // (14) AI 진단: 자동 업그레이드 "on" with an approver switches on program upgrades and pack auto-install together.
    [WindowFact]
    public async Task Ai_diagnosis_auto_upgrade_on_switches_both_program_and_pack_upgrades()
    {
        Assert.Contains("자동 업그레이드 켜기·끄기 (프로그램·학습팩)", Open("AI 진단"));

        await Click("자동 업그레이드 켜기·끄기 (프로그램·학습팩)", true, "on", "기사");
        Assert.True(UpdateClient.Summary(_p).Auto);
        Assert.Equal("기사", AiStore.Load(Path.Combine(_p.LogDir, "ai_state.json")).PackAutoBy);
    }

    // (14) AI 보안: 긴급 자동 차단 설정 flips the local emergency policy on, with the approver's name.
    [WindowFact]
    public async Task Ai_security_emergency_tile_turns_the_policy_on_with_the_approver()
    {
        Assert.Contains("긴급 자동 차단 설정", Open("AI 보안"));

        await Click("긴급 자동 차단 설정", true, "기사");
        var policy = LocalEmergency.Load(Path.Combine(_p.BaseDir, LocalEmergency.FileName));
        Assert.True(policy.Enabled);
        Assert.Equal("기사", policy.SetBy);
    }
}
