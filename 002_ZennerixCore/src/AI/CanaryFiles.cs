using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Zennerix.Core.AI;

/// <summary>미끼 파일 하나가 바뀐 흔적 — 파일 이름과 무엇이 바뀌었는지.</summary>
public sealed record CanaryHit(string Name, string What);

/// <summary>감시 중인 미끼 파일 — 경로와 만들 때의 SHA-256.</summary>
public sealed record CanaryFile(string Path, string Hash);

/// <summary>
/// 미끼 파일: 사람이 열 일 없는 이름(<c>~$zennerix_0001_장부.docx</c>)으로 문서 폴더 등에 두고,
/// 내용이 바뀌거나 이름에 확장자가 붙거나 사라지면 랜섬웨어의 대량 암호화로 본다.
/// 지울 때는 이 이름 형식인 파일만 지운다(<see cref="IsOurs"/>).
/// </summary>
public static class CanaryFiles
{
    static readonly string[] Words = ["장부", "급여", "계약서", "고객명단", "세금계산서", "견적서", "인사기록", "매출"];
    static readonly string[] Exts = ["docx", "xlsx", "pdf", "hwp"];
    static readonly Regex OurName = new(@"^~\$zennerix_\d{4}_[^\\/]+\.[A-Za-z0-9]+$", RegexOptions.CultureInvariant);

    /// <summary>문서 폴더에 둘 미끼 3개(경로, 내용). 같은 seed면 같은 계획이다.</summary>
    public static List<(string, byte[])> Plan(string docsDir, int seed)
    {
        var rnd = new Random(seed);
        // Three different words, so the three names never collide.
        return Words.OrderBy(_ => rnd.Next()).Take(3)
            .Select(w => Make(docsDir, w, Exts[rnd.Next(Exts.Length)], rnd)).ToList();
    }

    /// <summary>그 밖의 폴더(바탕 화면·사진·다운로드·동영상 …)마다 미끼 1개씩.</summary>
    public static List<(string, byte[])> PlanWide(IEnumerable<string> dirs, int seed)
    {
        var rnd = new Random(seed);
        return dirs.Select(d => Make(d, Words[rnd.Next(Words.Length)], Exts[rnd.Next(Exts.Length)], rnd)).ToList();
    }

    static (string, byte[]) Make(string dir, string word, string ext, Random rnd)
    {
        var name = $"~$zennerix_{rnd.Next(10000):0000}_{word}.{ext}";
        var head = Encoding.UTF8.GetBytes("Zennerix 미끼 파일입니다. 랜섬웨어 감시용이니 열거나 고치지 마세요.\r\n");
        // 4–16 KB of filler: large enough that encryptors which skip tiny files still take it.
        var body = new byte[4096 + rnd.Next(12288)];
        rnd.NextBytes(body);
        return (System.IO.Path.Combine(dir, name), [.. head, .. body]);
    }

    public static string Hash(byte[] data) => Convert.ToHexString(SHA256.HashData(data));

    /// <summary>Zennerix가 만든 미끼 이름인지 (파일 이름만 본다).</summary>
    public static bool IsOurs(string path) => OurName.IsMatch(System.IO.Path.GetFileName(path ?? ""));

    /// <summary>바뀐 미끼 목록. 정상이면 빈 목록.</summary>
    public static List<CanaryHit> Check(List<CanaryFile> canaries)
    {
        var hits = new List<CanaryHit>();
        foreach (var c in canaries)
        {
            var name = System.IO.Path.GetFileName(c.Path);
            if (File.Exists(c.Path))
            {
                string now;
                try { now = Hash(File.ReadAllBytes(c.Path)); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { hits.Add(new(name, "읽을 수 없음 (잠김·권한)")); continue; }
                if (!string.Equals(now, c.Hash, StringComparison.OrdinalIgnoreCase)) hits.Add(new(name, "내용 바뀜"));
                continue;
            }
            // Ransomware usually appends its own extension: ~$zennerix_0001_장부.docx → ….docx.locked
            var dir = System.IO.Path.GetDirectoryName(c.Path);
            bool renamed = dir is { Length: > 0 } && Directory.Exists(dir)
                && Directory.EnumerateFiles(dir, name + ".*").Any();
            hits.Add(new(name, renamed ? "이름 바뀜(확장자 추가)" : "사라짐"));
        }
        return hits;
    }
}
