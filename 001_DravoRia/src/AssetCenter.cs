using DravoRia.Platform;
using Zennerix.Core.Inventory;
using Zennerix.Core.Safety;

namespace DravoRia;

/// <summary>
/// 자산 목록 + 앱 업데이트 센터 — 태그에 따라 다르게 동작한다.
///
/// <para>• 멀티 로밍 / 서버 대리(Zennerix_서버) → <see cref="InventoryReport"/>: 하드웨어 + 전체
/// 설치 프로그램을 읽어 HTML 보고서 + CSV를 만들고, 콘솔·텔레그램에는 핵심만 올린다. 변경 없음.</para>
/// <para>• 멀티-로컬(포터블) → <see cref="ListUpdatesAsync"/>(업데이트 가능 앱 조회)· <see cref="UpdateAsync"/>(고른 것만
/// winget으로 업데이트, 사용자가 번호를 골라야만 실행). 조회는 변경 아님, 업데이트는 시스템 변경 → 로그 + (텔레그램이면) 해당 사용자 1회 승인.</para>
/// </summary>
public sealed class AssetCenter
{
    private readonly AgentPaths _paths;
    private readonly IClock _clock;
    private readonly IChangeExecutor _exec;
    private readonly Action<string> _echo;
    /// <summary>단계별 진행률·세부 상태 콜백 (서버 "작업중인 PC" 표시)</summary>
    public Action<int?, string>? Progress { get; set; }

    public AssetCenter(AgentPaths paths, IClock clock, bool dryRun, Action<string> echo)
    {
        _paths = paths; _clock = clock; _echo = echo;
        _paths.Ensure();
        _exec = new ChangeExecutor(new CsvChangeLog(paths.ChangeLogFile, clock), dryRun, echo);
    }

    // ============================ 자산 목록 (서버 대리) ============================

    /// <summary>하드웨어 + 전체 설치 프로그램 → PC 보고서(HTML) + 설치프로그램 CSV. 돌려준 건 보고서 경로.</summary>
    public string InventoryReport()
    {
        Progress?.Invoke(null, "자산 정보 읽는 중");
        var info = InventoryCollector.Collect(includeCurrentUser: true);
        var now = _clock.Now;

        var htmlPath = Path.Combine(_paths.ReportDir, Core.Inventory.InventoryReport.FileName(now));
        // UTF8Encoding(true) writes a byte order mark so spreadsheet apps read the Korean text as
        // UTF-8.
        File.WriteAllText(htmlPath, Core.Inventory.InventoryReport.Html(info, now, AgentPaths.AppVersion), new System.Text.UTF8Encoding(true));

        // The name has minute resolution, so two runs in the same minute overwrite the file.
        var csvPath = Path.Combine(_paths.ReportDir, $"설치프로그램_{now:yyyyMMdd_HHmm}.csv");
        File.WriteAllText(csvPath, Core.Inventory.InventoryReport.SoftwareCsv(info.Software), new System.Text.UTF8Encoding(true));

        // 콘솔·로그에는 핵심만 (상세는 HTML 보고서)
        _echo($"{info.ComputerName} · {info.Manufacturer} {info.Model} · {info.Cpu} · 메모리 {Core.Diagnostics.Units.FormatSize(info.RamBytes)}");
        _echo($"디스크 {info.Disks.Count}개 · 네트워크 어댑터 {info.Nics.Count}개 · 설치된 프로그램 {info.Software.Count}개");
        foreach (var n in info.Notes) _echo("  ※ " + n);
        _echo("보고서: " + htmlPath);
        _echo("프로그램 목록(엑셀용): " + csvPath);
        Progress?.Invoke(100, "자산 목록 완료");
        return htmlPath;
    }

    // ============================ 앱 업데이트 (포터블) ============================

    /// <summary>업데이트 가능한 앱 목록 조회 (winget). 조회만 — 설치·변경 없음. 돌려준 튜플: (목록, 안내문/오류).</summary>
    public async Task<(List<AppUpdate> Apps, string? Error)> ListUpdatesAsync(CancellationToken ct)
    {
        // A missing winget gives an empty list plus guidance instead of an exception.
        if (!File.Exists(Native.WingetPath))
            return (new List<AppUpdate>(), "winget(앱 설치 관리자)이 없거나, 서비스·다른 계정에서 실행 중이라 찾지 못했습니다. Microsoft Store의 '앱 설치 관리자'를 설치하세요.");
        Progress?.Invoke(null, "업데이트 확인 중 (winget)");
        _echo("업데이트 가능한 앱 확인 중... (winget, 설치는 하지 않음)");
        // Only these three failure types become an error message; any other exception reaches the
        // caller.
        try
        {
            var o = await Native.RunReadOnlyAsync("winget.exe", "upgrade --include-unknown --accept-source-agreements --disable-interactivity", ct)
                .ConfigureAwait(false);
            var apps = WingetUpgrade.Parse(o.Text);
            // An empty list always comes with a message, which cannot tell "nothing to update"
            // apart from unreadable output.
            return (apps, apps.Count == 0 ? "업데이트할 앱이 없습니다 (또는 winget 출력을 읽지 못함)." : null);
        }
        catch (Exception ex) when (ex is TimeoutException or InvalidOperationException or System.ComponentModel.Win32Exception)
        { return (new List<AppUpdate>(), "winget 실행 실패: " + ex.Message); }
    }

    /// <summary>업데이트 가능한 앱 목록을 번호표로 보여 준다. 사용자가 번호를 골라 <see cref="UpdateAsync"/>로 넘김.</summary>
    public static void PrintUpdates(IReadOnlyList<AppUpdate> apps, Action<string> w)
    {
        // Numbers start at 1; a chosen number n maps to apps[n - 1].
        for (int i = 0; i < apps.Count; i++)
            w($"  {i + 1}. {apps[i].Name}   {apps[i].Version} → {apps[i].Available}   ({apps[i].Id})");
    }

    /// <summary>고른 앱만 winget으로 업데이트(시스템 변경 → 로그·승인). 돌려준 값은 성공 개수.</summary>
    public async Task<int> UpdateAsync(IReadOnlyList<AppUpdate> chosen, CancellationToken ct)
    {
        int ok = 0;
        for (int i = 0; i < chosen.Count; i++)
        {
            var a = chosen[i];
            // Progress is reported before each app starts, so with 3 apps it shows 0, 33 and 66;
            // 100 is sent only after the loop. Math.Max keeps the divisor at least 1.
            Progress?.Invoke(i * 100 / Math.Max(1, chosen.Count), $"앱 업데이트 {i + 1}/{chosen.Count}: {a.Name}");
            // An ID that fails validation is never put on the winget command line; it is logged as
            // skipped and not counted as a success.
            if (!WingetUpgrade.ValidId(a.Id))
            { _exec.Note("앱 업데이트: " + a.Name, "건너뜀: ID 형식이 올바르지 않음"); continue; }
            int code = 0;
            bool done = await _exec.RunAsync(
                $"앱 업데이트: {a.Name} {a.Version} → {a.Available} (winget upgrade --id {a.Id} --exact)",
                async c => { code = await Native.RunChangeAsync("winget.exe", "upgrade --id " + a.Id + " --exact --silent --accept-package-agreements --accept-source-agreements --disable-interactivity", TimeSpan.FromMinutes(30), c).ConfigureAwait(false);
                             // A nonzero winget exit code is turned into an exception so the
                             // change runner records the update as failed.
                             if (code != 0) throw new InvalidOperationException($"winget 종료 코드 {code} (0x{code:X8})"); },
                ct).ConfigureAwait(false);
            // Only updates the runner reports as done count toward the returned total.
            if (done) ok++;
        }
        Progress?.Invoke(100, $"앱 업데이트 끝 ({ok}/{chosen.Count} 성공)");
        return ok;
    }
}
