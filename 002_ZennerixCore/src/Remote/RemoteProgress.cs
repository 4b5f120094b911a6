using System.Text.Json;
using Zennerix.Core.Remediation;
using Zennerix.Core.Results;

namespace Zennerix.Core.Remote
{
    /// 원격 진행 상황 파일.
    public sealed class RemoteProgress
    {
        public const string FileName = "원격_진행.json"; // Logs 폴더

        public string Id { get; set; } = ""; // 원격 요청 id
        public string Kind { get; set; } = ""; // scan | symptom-check
        public string Title { get; set; } = "";
        public string From { get; set; } = ""; // requester 호스트
        public string Step { get; set; } = "";
        public int Percent { get; set; }
        public DateTime Started { get; set; }
        public DateTime Updated { get; set; }
        public string State { get; set; } = "진행"; // 진행|완료|거부|실패|만료|응답 없음|사용자 거부
        public string Result { get; set; } = "";

        public static string FileIn(string baseDir) => Path.Combine(baseDir, "Logs", FileName);

        public bool Running => State == "진행";

        public string Headline => $"원격 {Title}{(From.Length > 0 ? $" · {From} 요청" : "")}";

        /// "20% · 점검 중 … · 1분 12초" / 끝났으면 "완료: 결과 · 1분 30초"
        public string Detail(DateTime now)
        {
            // Running records measure up to now, finished ones only up to Updated. Max(0) keeps a
            // clock that went backwards from showing negative time.
            var seconds = (int)Math.Max(0, ((Running ? now : Updated) - Started).TotalSeconds);
            // For example, 72 seconds gives "1분 12초" and 45 seconds gives "45초".
            var took = seconds >= 60 ? $"{seconds / 60}분 {seconds % 60}초" : $"{seconds}초";
            return Running ? $"{Percent}% · {Step} · {took}" : $"{State}: {Result} · {took}";
        }

        /// <summary>
        /// A running record goes stale after 10 minutes without an update, a finished one after 1
        /// minute.
        /// </summary>
        public bool Stale(DateTime now) => Running
            ? now - Updated > TimeSpan.FromMinutes(10) // 진행: Updated 10분+
            : now - Updated > TimeSpan.FromMinutes(1); // 끝난 기록(완료/거부/실패/만료/응답 없음/사용자 거부): 1분+

        /// <summary>
        /// Null becomes 0, and values are held to 0..100, so 150 gives 100 and -5 gives 0.
        /// </summary>
        public static int Clamp(int? p) => Math.Clamp(p ?? 0, 0, 100);

        public void Save(string file)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // The temporary file sits beside the target, so the Move stays within one directory.
            var tmp = file + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this));
            File.Move(tmp, file, overwrite: true); // 원자 교체 — 읽는 쪽이 반쯤 쓴 파일을 보지 않게
        }

        public static RemoteProgress? Load(string file)
        {
            try
            {
                if (!File.Exists(file))
                    return null;
                // FileShare.Delete lets Save's Move replace the file while this handle is still
                // open.
                using var stream = new FileStream(file, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete); // 에이전트가 쓰는 중이어도 읽는다
                // A file holding JSON null also yields null, the same result as a missing file.
                return JsonSerializer.Deserialize<RemoteProgress>(stream);
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
            {
                // Only I/O, access and JSON errors become null; any other exception reaches the
                // caller.
                return null;
            }
        }

        /// 원격 주소의 호스트만
        public static string HostOf(string url) =>
            Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.Host : "";
    }

    /// <summary>
    /// 원격 점검 결과 보고(result 문자열)와 "다음에 할 일" 가이드를 만든다.
    /// </summary>
    public static class RemoteResultGuide
    {
        /// result 문자열에서 "다음에 할 일" 문장은 이 머리말로 시작한다.
        public const string NextPrefix = "다음: ";

        /// 원격 점검 결과 보고 — 점수, 자동 처리율, 앞쪽 문제 5건, 다음에 할 일 (990자까지).
        public static string ScanMessage(ResultSet r, RemedySession s, (int Auto, int Total, int Rate) rate, int hardware)
        {
            int danger = r.Count(Status.Danger);
            int warn = r.Count(Status.Warn);
            var lines = new List<string> { $"점수 {r.Score}점 ({ResultSet.Grade(r.Score)}) · 위험 {danger} · 주의 {warn}" };
            if (s.Items.Count > 0)
            {
                lines.Add($"자동 처리율 {rate.Rate}% (Zennerix 가 고칠 수 있는 문제 {rate.Auto} / {rate.Total}건{(hardware > 0 ? $" · 부품 교체 권장 {hardware}건" : "")})");
                // OrderBy is stable, so Danger items come first and each group keeps its session
                // order.
                foreach (var item in s.Items.OrderBy(i => i.Before == Status.Danger ? 0 : 1).Take(5))
                    lines.Add($"- [{StatusText.Korean(item.Before)}] {item.Item}: {Cut(item.BeforeValue, 50)}");
                if (s.Items.Count > 5)
                    lines.Add($"- 그 밖 {s.Items.Count - 5}건");
                lines.Add(NextPrefix + (rate.Auto > 0
                    ? "PC 에서 Zennerix → 점검·조치 → [자동 조치 한 번에] (승인 한 번) → 남은 것은 ④ 수동 조치 안내대로 → 다시 점검"
                    : "PC 에서 Zennerix → 점검·조치 → ④ 수동 조치의 안내대로 → 다시 점검"));
            }
            else
            {
                lines.Add("다음: 할 일 없음 — 지금 상태를 유지하세요");
            }
            var text = string.Join("\n", lines);
            // The result is at most 991 characters: 990 kept plus the ellipsis.
            return text.Length <= 990 ? text : text.Substring(0, 990) + "…";
        }

        static string Cut(string v, int n) => v.Length <= n ? v : v.Substring(0, n) + "…";

        /// 원격 요청이 끝난 뒤 콘솔에 보여 줄 다음 단계.
        public static List<Step> NextSteps(string kind, string status, string result, Guid deviceId)
        {
            var link = $"/device/{deviceId}";
            var steps = new List<Step>();
            // These statuses end here. Only "완료" goes on to the per-kind steps, and any other
            // status gets an empty list.
            if (status is "실패" or "거부" or "만료" or "응답 없음" or "사용자 거부")
            {
                steps.Add(new Step("콘솔", status == "거부"
                    ? "PC 가 요청을 거부했습니다 — 결과 문구의 이유를 확인하세요 (서명자 믿기·버전)"
                    : "다시 요청하거나 PC 가 켜져 있는지 확인하세요", link, "이 PC 보기 →"));
                if (status == "거부")
                    steps.Add(new Step("PC", "Zennerix → 도구 → 서버·클라우드 연결 → 따라하기 ③ 휴대폰 서명자 믿기", null, null));
                return steps;
            }
            if (status != "완료")
                return steps;

            // These checks match text built by ScanMessage, the header's "위험 {danger}" and its
            // no-work line, so rewording either changes which steps appear.
            bool noDanger = result.Contains("위험 0", StringComparison.Ordinal);
            bool nothingToDo = result.Contains("다음: 할 일 없음", StringComparison.Ordinal);
            if (kind == "scan")
            {
                if (nothingToDo)
                {
                    steps.Add(new Step("할 일 없음", "문제가 없습니다. 다음 정기 점검을 기다리면 됩니다.", link, "이 PC 보기 →"));
                    return steps;
                }
                steps.Add(new Step("① PC 에서 (사용자)", "Zennerix 창 → 점검·조치 → 파란 '지금 할 일'의 [자동 조치 한 번에] → 목록 확인 → [체크한 것 고치기 (승인)]", null, null));
                steps.Add(new Step("② PC 에서", "남은 문제는 ④ 수동 조치에서 문제를 누르면 '어떻게 고치나요' 순서가 나옵니다", null, null));
                steps.Add(new Step("③ 휴대폰에서 확인", "PC 에서 고친 뒤 이 PC 화면의 [지금 점검 요청]으로 다시 점검 → 점수·위험이 줄었는지 확인", link, "이 PC 화면 열기 →"));
                if (!noDanger)
                    steps.Add(new Step("참고", "원격으로 고치기는 안전을 위해 막혀 있습니다 (점검·원인 찾기만 원격). 고치기는 항상 PC 에서 승인합니다.", null, null));
            }
            else if (kind == "symptom-check")
            {
                steps.Add(new Step("① PC 에서", "Zennerix → 점검·조치 (또는 증상으로 찾기) → 제안된 조치를 확인하고 승인", null, null));
                steps.Add(new Step("② 휴대폰에서 확인", "고친 뒤 [지금 점검 요청]으로 다시 확인", link, "이 PC 화면 열기 →"));
            }
            return steps;
        }

        public sealed record Step(string Where, string What, string? Link, string? LinkText);
    }
}
