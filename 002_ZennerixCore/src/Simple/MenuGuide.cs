using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Zennerix.Core.Simple
{
    /// <summary>운영자가 찾는 방식을 코드로 굳힌 것. 글자로 찾고, 도구를 단위로 묶고,
    /// 자주 쓴 메뉴를 위로 올리고, 오늘 볼 일을 차례대로 보여준다.</summary>
    public static class MenuGuide
    {
        /// <summary>도구의 화면 구역 → 사용자 단위(운영자가 고르는 단위):
        /// 점검·조치 / 보안 / 관리·연결.</summary>
        public static readonly IReadOnlyList<(string Group, string[] Sections)> ToolGroups = new[]
        {
            ("점검·조치", new[] { "장애조치 설정 도우미", "AI 진단", "장애 관리", "변경 추적" }),
            ("보안", new[] { "AI 보안", "모니터링·보안" }),
            ("관리·연결", new[] { "자산·업데이트", "교체 요청", "서버·클라우드 연결", "무료판 갱신", "설치·업데이트" }),
        };

        /// <summary>화면 구역의 항목을 운영자가 고르기 좋은 묶음으로 나눈다.
        /// 표에 없는 구역은 나누지 않는다.</summary>
        public static readonly IReadOnlyDictionary<string, IReadOnlyList<(string Group, string[] Items)>> SubGroups = new Dictionary<string, IReadOnlyList<(string, string[])>>
        {
            ["장애조치 설정 도우미"] = new (string, string[])[]
            {
                ("부팅·느려짐", new[] { "부팅 빠르게 하기 (시작 프로그램 정리)", "부팅 도우미 되돌리기",
                    "부팅 도우미 효과 보기", "느려짐 해결 (과부하 프로그램 닫기)" }),
                ("저장 공간·업데이트", new[] { "큰 파일 옮기기 (다른 드라이브로)", "브라우저 캐시 비우기",
                    "저장소 센스 켜기", "재시작 예약 (업데이트 적용)" }),
                ("보안 강화", new[] { "공격 차단 규칙 (ASR: 기록만 → 차단)",
                    "탐지 기록 켜기 (명령줄·PowerShell)", "랜섬웨어 방지 (제어된 폴더 액세스: 기록만 → 켜기)",
                    "미끼 파일 넓게 두기 (랜섬웨어 조기 경보)", "자격 증명 보호 (LSA·WDigest)" }),
                ("되돌리기·기록", new[] { "장애조치 설정 도우미 되돌리기", "장애조치 설정 도우미 기록 보기" }),
            },
            ["AI 보안"] = new (string, string[])[]
            {
                ("상태 보기", new[] { "보안 점수", "AI 보안 점검 (24시간)", "주간 보안 보고서" }),
                ("사건 처리", new[] { "사건 목록", "제안 조치 승인·실행", "방어 조치 되돌리기",
                    "사건 판정 (실제·오탐)", "사건 보고서", "사고 대응 도우미 (타임라인·신고 초안)" }),
                ("예방·설정", new[] { "긴급 자동 차단 설정", "예방 강화 적용", "예방 강화 되돌리기",
                    "미끼 파일 만들기", "미끼 파일 확인" }),
                ("시험", new[] { "공격 재현 시험 (25종 + 정상 7종)" }),
            },
        };

        /// <summary>
        /// FirstOrDefault on a tuple list yields a default tuple whose Group is null when no unit
        /// lists the section, so the fallback "그 밖" applies.
        /// </summary>
        public static string GroupOf(string section)
            => ToolGroups.FirstOrDefault(g => g.Sections.Contains(section)).Group ?? "그 밖";

        /// <summary>화면에 묶음 헤더를 그릴지, 그리고 항목을 어떻게 갈라줄지.
        /// 묶음 표가 있는 구역에서만 나누며, 항목 원래 순서는 보존한다.
        /// 어느 묶음에도 없는 항목은 "그 밖"으로 모은다.</summary>
        public static System.Collections.Generic.List<(string Group, System.Collections.Generic.List<string> Items)> Split(
            string section, System.Collections.Generic.IEnumerable<string> items)
        {
            var all = items.ToList();
            // A section without a table comes back as one group with an empty name holding every
            // item.
            if (!SubGroups.TryGetValue(section, out var groups))
                return new() { ("", all) };
            // Groups keep table order and empty groups are dropped. Items keep their input order,
            // and an item listed in two groups appears in both.
            var res = groups.Select(g => (g.Group, all.Where(i => g.Items.Contains(i)).ToList()))
                .Where(g => g.Item2.Count > 0).ToList();
            // Items in no group are gathered last, still in input order.
            var rest = all.Where(i => groups.All(g => !g.Items.Contains(i))).ToList();
            if (rest.Count > 0) res.Add(("그 밖", rest));
            return res;
        }

        /// <summary>글자로 찾기: 모든 단어가 이름·설명·단위 중 하나에 들어 있는 것(AND).
        /// 설명에 든 단어가 많은 것이 먼저, 그다음 짧은 설명. 같은 설명은 하나만 남긴다.</summary>
        public static System.Collections.Generic.List<(string Name, string Desc)> Search(
            System.Collections.Generic.IEnumerable<(string Name, string Desc, string Group)> all,
            string query, int max = 12)
        {
            // Only spaces separate words. A null or blank query returns nothing rather than
            // everything.
            var words = (query ?? "").Split(' ', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
            if (words.Length == 0) return new();
            // Each word must appear, ignoring case, in Desc, Group or Name. Rows with more words
            // in Desc rank first, then shorter Desc. GroupBy keeps the ordering, so the row kept
            // for a repeated Desc is the highest-ranked one.
            return all.Where(x => words.All(w => ContainsWord(x.Desc, w) || ContainsWord(x.Group, w) || ContainsWord(x.Name, w)))
                .OrderByDescending(x => words.Count(w => ContainsWord(x.Desc, w)))
                .ThenBy(x => x.Desc.Length).GroupBy(x => x.Desc).Select(g => g.First())
                .Take(max).Select(x => (x.Name, x.Desc)).ToList();
        }

        /// <summary>자주 쓴 메뉴를 위로: 쓴 메뉴를 파일에 한 줄씩 적는다 — 즉시, 조용히.
        /// 읽기·쓰기에 실패하면 버리고, 어느 기능도 막지 않는다.</summary>
        public static string UsageFile(string logDir) => Path.Combine(logDir, "메뉴_사용.json");

        public sealed record Use(int Count, System.DateTime Last);

        public static Dictionary<string, Use> LoadUsage(string logDir)
        {
            // Only IO, JSON and access errors are swallowed; any other exception reaches the
            // caller.
            try
            {
                var f = UsageFile(logDir);
                // A missing file, or JSON that reads as null, gives an empty map.
                return File.Exists(f)
                    ? JsonSerializer.Deserialize<Dictionary<string, Use>>(File.ReadAllText(f)) ?? new()
                    : new();
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
            {
                return new();
            }
        }

        public static void RecordUse(string logDir, string title, System.DateTime now)
        {
            var use = LoadUsage(logDir);
            use[title] = use.TryGetValue(title, out var u) ? new Use(u.Count + 1, now) : new(1, now);
            // Caps the file at 200 titles by dropping those with the oldest Last time. For
            // example, 203 entries lose the 3 least recently used. The title just recorded carries
            // now, so it goes only if others are later.
            if (use.Count > 200)
                foreach (var k in use.OrderBy(p => p.Value.Last).Take(use.Count - 200).Select(p => p.Key).ToList())
                    use.Remove(k);
            // A failed write is dropped, so usage may not be saved.
            try { File.WriteAllText(UsageFile(logDir), JsonSerializer.Serialize(use)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        public static List<string> Top(IReadOnlyDictionary<string, Use> usage, IEnumerable<string> existing, int n = 5)
        {
            var have = existing.ToHashSet();
            // Titles no longer in existing are skipped. Equal counts go to the more recent Last.
            return usage.Where(p => have.Contains(p.Key))
                .OrderByDescending(p => p.Value.Count).ThenByDescending(p => p.Value.Last)
                .Take(n).Select(p => p.Key).ToList();
        }

        /// <summary>오늘 볼 일: 화면을 열면 바로 보이는 말. 숫자는 각 단계에서 이미 있는 값 —
        /// 이 함수는 보는 순서만 정한다.</summary>
        public sealed record TodayItem(string Tone, string Title, string Hint, string Target);

        public sealed record TodayInput(int RemedyOpen, int PlanItems, string? ProposalPreset, string? ProposalBy,
            int NewSigners, int? BackupDaysSince, int BackupInterval, bool BackupRegistered, int AutoFixAttention7d, System.DateTime? NextScan);

        public static List<TodayItem> Today(TodayInput i)
        {
            // Items are added in fixed order: open tasks, plan, proposal, signers, backup,
            // auto-fix, next scan.
            var o = new List<TodayItem>();
            if (i.RemedyOpen > 0) o.Add(new("amber", $"남은 할 일 {i.RemedyOpen}개", "점검하고 고치기에서 아직 끝나지 않은 항목", "점검·조치"));
            if (i.PlanItems > 0) o.Add(new("blue", $"수정 계획 승인 대기 {i.PlanItems}건", "고칠 항목을 보고 승인하면 실행", "수정 계획 보기·승인"));
            if (i.ProposalPreset != null) o.Add(new("blue", $"회사 권장 설정 '{i.ProposalPreset}'", $"{i.ProposalBy} 가 보냄 · 미리보고 승인 또는 거절", "기능설정 (한 화면)"));
            if (i.NewSigners > 0) o.Add(new("blue", $"새 원격 서명자 {i.NewSigners}명", "콘솔 지문과 같은지 확인하고 믿기", "새 원격 서명자 믿기"));
            if (!i.BackupRegistered) o.Add(new("gray", "백업 드라이브 없음", "외장 드라이브를 등록하면 자동 백업", "백업 마법사 (처음 설정)"));
            else if (i.BackupDaysSince is null || i.BackupDaysSince > i.BackupInterval)
                o.Add(new("amber", i.BackupDaysSince is null ? "백업한 적 없음" : $"백업 {i.BackupDaysSince}일 지남", $"간격 {i.BackupInterval}일 · 드라이브를 꽂고 지금 백업", "지금 백업 (파일·설정)"));
            if (i.AutoFixAttention7d > 0) o.Add(new("red", $"자동 조치 확인 필요 {i.AutoFixAttention7d}건 (7일)", "같은 문제 반복·사람 확인 필요 — 원인 보기", "장애 관리"));
            if (i.NextScan is { } n) o.Add(new("gray", $"다음 정기 점검 {n:MM-dd (ddd) HH:mm}", "바꾸려면 기능설정 (한 화면)", "기능설정 (한 화면)"));
            return o;
        }

        internal static bool ContainsWord(string s, string w) => s.Contains(w, System.StringComparison.OrdinalIgnoreCase);
    }
}
