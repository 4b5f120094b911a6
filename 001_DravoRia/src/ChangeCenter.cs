using DravoRia.Platform;
using Zennerix.Core.Changes;
using Zennerix.Core.Incidents;
using Zennerix.Core.Inventory;
using Zennerix.Core.Planning;
using Zennerix.Core.Replacement;
using Zennerix.Core.Results;
using Zennerix.Core.Safety;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DravoRia
{
    /// <summary>
    /// 변경 센터의 에이전트 쪽 연산 — 설정 읽기 · 스캔 어댑터 · 되돌리기 방법 연결 ·
    /// 부품 교체 요청서 · 앱 설치. 정책 판정은 Core가, 되돌리기·복구 실행은 Core의 기존 집행기가 맡고,
    /// 여기서는 OS 호출(레지스트리·서비스·winget·복구 지점)을 획득해 넘긴다.
    /// 상태 파일은 프로세스 경계(트레이 ↔ 서비스) 안에서 전역 뮤텍스로 갱신한다.
    /// </summary>
    public sealed class ChangeCenter
    {
        private static readonly object Gate = new();
        private static Mutex _mutex;
        private readonly AgentPaths _paths;
        private readonly IClock _clock;
        private readonly bool _dryRun;
        private readonly Action<string> _echo;
        public Action<int?, string> Progress { get; set; }
        public string By { get; set; } = "사용자";

        public ChangeCenter(AgentPaths paths, IClock clock, bool dryRun, Action<string> echo)
        {
            _paths = paths;
            _clock = clock;
            _dryRun = dryRun;
            _echo = echo;
            _paths.Ensure();
        }

        /// <summary>
        /// Normalizes the clock to UTC, whatever kind it returns.
        /// </summary>
        private DateTime UtcNow => _clock.Now.Kind == DateTimeKind.Utc ? _clock.Now : _clock.Now.ToUniversalTime();

        // ----- 상태 파일 · 뮤텍스 -----

        /// <summary>상태 파일을 잠금한 채 읽고·바꾸고·저장 — 트레이·서비스 동시 갱신을 막는 단일 경로.</summary>
        public static T Update<T>(AgentPaths p, Func<ChangeFile, T> change)
        {
            lock (Gate)
            {
                // Gate serializes threads in this process. The named Global mutex serializes the
                // tray and the service, so both guards are needed.
                _mutex ??= new Mutex(false, "Global\\Zennerix.Changes");
                var owned = false;
                try
                {
                    try { owned = _mutex.WaitOne(TimeSpan.FromSeconds(20)); }
                    catch (AbandonedMutexException) { owned = true; }
                    // On timeout nothing is loaded or saved, and the caller gets default: null,
                    // false or 0. Callers cannot tell this apart from a real result of that value.
                    if (!owned) return default;
                    var f = ChangeStore.Load(p.ChangeFile);
                    var result = change(f);
                    ChangeStore.Save(p.ChangeFile, f);
                    return result;
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException or WaitHandleCannotBeOpenedException or System.Text.Json.JsonException) { return default; }
                finally
                {
                    // Release only when WaitOne granted ownership. Releasing an unowned mutex
                    // throws.
                    if (owned) _mutex.ReleaseMutex();
                }
            }
        }

        public static ChangeFile Read(AgentPaths p) => ChangeStore.Load(p.ChangeFile);

        // ----- 스캔 · 기준점 -----

        public ChangeTracker.ScanResult Scan()
        {
            Progress?.Invoke(null, "PC 구성 읽는 중 (프로그램·업데이트·드라이버·서비스·시작 항목·예약 작업·설정)");
            var now = UtcNow;
            var cur = ConfigCollector.Collect(now);
            // With no baseline yet, events are read from the last 24 hours.
            var since = Read(_paths).Baseline?.Taken ?? now.AddDays(-1);
            var events = ConfigCollector.Events(since.ToLocalTime(), _clock.Now).Select(e =>
            {
                // Copies each event before normalizing At, so the collector's instance is not
                // modified.
                return e with { At = e.At.Kind == DateTimeKind.Utc ? e.At : e.At.ToUniversalTime() };
            }).ToList();
            // Collection runs before the lock, so the mutex is held only while the scan result is
            // merged into the file.
            return Update(_paths, f => ChangeTracker.Scan(f, cur, now, events));
        }

        /// <summary>현재 구성을 새 기준점으로 — 지금까지의 열린 변경을 모두 승인 처리 (변경 이력에 남김).</summary>
        public int? Accept(string label)
        {
            var now = UtcNow;
            var cur = ConfigCollector.Collect(now);
            // Uses int? so a lock timeout or a file error comes back as null, not as "0 changes
            // accepted". The log line is then skipped.
            var accepted = Update<int?>(_paths, f => ChangeTracker.Accept(f, cur, now, label));
            if (accepted.HasValue && !_dryRun)
                new CsvChangeLog(_paths.ChangeLogFile, _clock)
                    .Write("변경 추적: 새 기준점 저장", $"{label} · 열린 변경 {accepted}건 승인");
            return accepted;
        }

        public bool AcceptOne(string id) => Update(_paths, f => ChangeTracker.AcceptOne(f, id, UtcNow));

        /// <summary>변경 보고서 HTML을 보고서 폴더에 쓰고 경로를 반환 — 호출 측에서 연다.</summary>
        public string Report()
        {
            var html = ChangeReport.Html(Read(_paths), IncidentRecorder.Read(_paths), UtcNow,
                Environment.MachineName, AgentPaths.AppVersion);
            var path = Path.Combine(_paths.ReportDir, ChangeReport.FileName(_clock.Now));
            // UTF-8 with a byte order mark, so browsers and editors detect the encoding.
            File.WriteAllText(path, html, new UTF8Encoding(true));
            return path;
        }

        // ----- 되돌리기 -----

        /// <summary>선택 변경을 되돌린다. 결과는 변경 상태와 열린 사고의 조치 이력에 반영.</summary>
        public async Task<(List<RevertResult> Results, string Error)> RevertAsync(IReadOnlyCollection<string> ids, bool allowInteractive, CancellationToken ct)
        {
            // Dry runs skip the license lock, so they can be previewed without a license.
            if (!_dryRun)
            {
                var locked = FreeLicense.Locked(_paths, _clock.Now);
                if (locked != null) return (new List<RevertResult>(), locked);
            }
            var executor = new ChangeExecutor(new CsvChangeLog(_paths.ChangeLogFile, _clock), _dryRun, _echo);
            var adapter = new WindowsRevertActions(executor, _paths);
            var restore = new WindowsRestorePoints(executor, _paths);
            using var mutex = new MutexLock();
            var revert = new RevertExecutor(adapter, restore, mutex, executor, _clock);
            Progress?.Invoke(null, "되돌리기 준비 (지금 구성 읽는 중)");
            var cur = ConfigCollector.Collect(UtcNow);
            var file = Read(_paths);
            Progress?.Invoke(null, "되돌리는 중");
            var (results, error) = await revert.RunAsync(file, ids, cur, allowInteractive, ct).ConfigureAwait(false);

            // 되돌림 결과를 저장된 변경 상태에 반영
            var touched = file.Changes.Where(c => ids.Contains(c.Id)).ToDictionary(c => c.Id);
            // Copies only State, Result and ResultAt onto a freshly loaded file. Other edits made
            // during the revert are kept. If the lock fails, these results are not saved.
            Update(_paths, f =>
            {
                foreach (var c in f.Changes.Where(c => touched.ContainsKey(c.Id)))
                {
                    var t = touched[c.Id];
                    c.State = t.State;
                    c.Result = t.Result;
                    c.ResultAt = t.ResultAt;
                }
                return 0;
            });

            // 사고 연계 — 되돌린 변경과 관련된 열린 사고의 조치 이력에 남김
            if (!_dryRun)
                foreach (var r in results.Where(r => r.Ok))
                    IncidentRecorder.Update(_paths, f =>
                    {
                        // Reloads the change file inside the incident update to see the change as
                        // it stands after the revert.
                        var fresh = Read(_paths);
                        var ch = fresh.Changes.FirstOrDefault(c => c.Id == r.ChangeId);
                        if (ch == null) return 0;
                        var sus = ChangeAnalysis.Analyze(ch, f, UtcNow);
                        // Each suspected effect type adds an action to every open incident of that
                        // type.
                        foreach (var s in sus)
                            foreach (var inc in f.Items.Where(i => i.IsOpen && i.TypeId == s.EffectTypeId))
                                inc.Actions.Add(new IncidentAction(UtcNow, "revert:" + ch.Kind, "변경 되돌리기: " + ch.Title, "성공", By, r.Result));
                        return 0;
                    });
            return (results, error);
        }

        // ----- 부품 교체 요청서 -----

        public ReplacementFile Replacements() => Core.Replacement.Replacements.Load(_paths.ReplacementFile);

        public (ReplacementRequest Request, string ReportPath) CreateRequest(ReplacementCandidate c, string note)
        {
            var asset = InventoryCollector.Collect(includeCurrentUser: false);
            var file = Replacements();
            // Trim drops the stray space when manufacturer, model, OS or build is empty.
            var req = Core.Replacement.Replacements.Create(file, c, _clock.Now, $"{asset.Manufacturer} {asset.Model}".Trim(), asset.Serial, $"{asset.Os} {asset.OsBuild}".Trim(), note);
            // The request is saved before its HTML is written. If the write fails, the request
            // exists without a document.
            Core.Replacement.Replacements.Save(_paths.ReplacementFile, file);
            var path = Path.Combine(_paths.ReportDir, Core.Replacement.Replacements.FileName(req));
            File.WriteAllText(path, Core.Replacement.Replacements.Html(req, Environment.MachineName, AgentPaths.AppVersion), new UTF8Encoding(true));
            if (!_dryRun)
                new CsvChangeLog(_paths.ChangeLogFile, _clock)
                    .Write("부품 교체 요청: " + req.Component, $"{req.Id} · 근거 {req.CheckKey} {req.Evidence}");
            return (req, path);
        }

        public bool SetRequestStatus(string id, string status)
        {
            var file = Replacements();
            var req = file.Items.FirstOrDefault(x => x.Id == id);
            if (req == null || !Core.Replacement.Replacements.SetStatus(req, status, _clock.Now, By)) return false;
            Core.Replacement.Replacements.Save(_paths.ReplacementFile, file);
            // Rewrites the same file name, so the document always reflects the latest status.
            File.WriteAllText(Path.Combine(_paths.ReportDir, Core.Replacement.Replacements.FileName(req)),
                Core.Replacement.Replacements.Html(req, Environment.MachineName, AgentPaths.AppVersion), new UTF8Encoding(true));
            return true;
        }

        /// <summary>진단 결과로 요청서의 근거를 다시 확인 — 바뀐 요청 수를 반환.</summary>
        public static int VerifyRequests(AgentPaths p, IEnumerable<CheckResult> results, DateTime now)
        {
            try
            {
                var file = Core.Replacement.Replacements.Load(p.ReplacementFile);
                if (file.Items.Count == 0) return 0;
                int n = Core.Replacement.Replacements.Verify(file, results, now);
                // Saves only when verification changed at least one request.
                if (n > 0) Core.Replacement.Replacements.Save(p.ReplacementFile, file);
                return n;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return 0; }
        }

        // ----- 앱 설치 (허용 목록 + winget) -----

        public List<CatalogApp> Catalog() => AppCatalog.Load(_paths.AppCatalogFile);

        /// <summary>requireCatalog이면 허용 목록에 있는 앱만 설치. winget 인수에 들어가는 값은 형식 검증.</summary>
        public async Task<string> InstallAppAsync(string id, string version, bool requireCatalog, CancellationToken ct)
        {
            // id and version end up in winget command lines, so their format is checked before
            // anything else runs.
            if (!AppCatalog.ValidId(id) || (version != null && !AppCatalog.ValidVersion(version)))
                return "거부: ID·버전 형식 오류";
            if (requireCatalog && !AppCatalog.Contains(Catalog(), id))
                return "거부: 설치 허용 목록에 없는 앱";
            if (!_dryRun)
            {
                var locked = FreeLicense.Locked(_paths, _clock.Now);
                if (locked != null) return "거부: " + locked;
            }
            if (!File.Exists(Native.WingetPath))
                return "실패: winget(앱 설치 관리자)이 없습니다. Microsoft Store의 '앱 설치 관리자'를 설치하세요";
            Progress?.Invoke(null, "저장소 확인: " + id);
            // 저장소에 정확히 있는지 화면 없이 먼저 확인
            try
            {
                // The id is passed through replace instead of being formatted into the argument
                // string.
                var check = await Native.RunReadOnlyAsync("winget.exe",
                    "show --id {ID} --exact --accept-source-agreements --disable-interactivity", ct, replace: id).ConfigureAwait(false);
                // The exit code is shown as 32-bit hex, so negative codes print in their unsigned
                // form.
                if (check.ExitCode != 0)
                    return $"실패: winget 저장소에서 '{id}'를 찾지 못함 (종료 코드 0x{check.ExitCode:X8})";
            }
            catch (Exception e) when (e is TimeoutException or InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                return "실패: winget 실행 오류 — " + e.Message;
            }

            var executor = new ChangeExecutor(new CsvChangeLog(_paths.ChangeLogFile, _clock), _dryRun, _echo);
            Progress?.Invoke(null, "설치 중: " + id);
            // code stays 0 if the delegate never runs, so a failure can report 0x00000000.
            int code = 0;
            bool ok = await executor.RunAsync($"앱 설치: {id}{(version == null ? "" : " " + version)} (winget install --scope machine, {By})",
                async c =>
                {
                    // A machine-scope silent install may take long, so it gets 30 minutes.
                    code = await Native.RunChangeAsync("winget.exe",
                        $"install --id {id} --exact{(version == null ? "" : " --version " + version)} --scope machine --silent " +
                        "--accept-package-agreements --accept-source-agreements --disable-interactivity", TimeSpan.FromMinutes(30), c).ConfigureAwait(false);
                    // Throwing makes the executor record the install as failed.
                    if (code != 0)
                        throw new InvalidOperationException($"winget 종료 코드 0x{code:X8} (모든 사용자용 설치를 지원하지 않는 앱이거나 이미 설치됨일 수 있음)");
                }, ct).ConfigureAwait(false);
            return ok ? (_dryRun ? "성공 (모의)" : "성공") : $"실패 (winget 종료 코드 0x{code:X8})";
        }
    }
}
