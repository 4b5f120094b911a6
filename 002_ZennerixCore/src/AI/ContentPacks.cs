using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Zennerix.Core.Symptoms;

namespace Zennerix.Core.AI;

// 기배포 팩 소화 + 카운터 조작 방어. 고립 Seq는 호출자 몫이다 — 순번 한 줄로
// 호스트의 팩을 영구로 굳히는 일이 텔레메트리도 없는 환경에서 감지되지 않기 때문이다.
public static class ContentPacks
{
    public const int MaxBytes = 256 * 1024;
    public const int MaxCmdRules = 50;
    public const int MaxPattern = 400;
    public const int MaxWords = 2000;
    public const int MaxDisableBuiltIn = 3;

    public static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(100);
    /// <summary>
    /// The trailing NUL ends the domain tag. Signatures cover this tag plus the body, so changing
    /// the text invalidates every existing pack signature.
    /// </summary>
    static readonly byte[] Domain = Encoding.ASCII.GetBytes("Zennerix.ContentPack.v1\0");

    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static byte[] Serialize(ContentPack p) => JsonSerializer.SerializeToUtf8Bytes(p, Json);

    static byte[] Digest(byte[] body)
    {
        using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        h.AppendData(Domain);
        h.AppendData(body);
        return h.GetHashAndReset();
    }

    public static byte[] Sign(byte[] body, RSA key)
    {
        if (key.KeySize != 3072) throw new CryptographicException("RSA-3072 required");
        return key.SignHash(Digest(body), HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
    }

    public static string KeyId(byte[] spki) => Convert.ToHexString(SHA256.HashData(spki));

    // 한 팩에서 나온 모든 문제(한 번에 몰아 보여준다). 어느 하나라도 있으면 전부 버린다.
    public static PackVerdict Verify(byte[]? body, byte[]? sig, IReadOnlyList<byte[]> trusted,
        int installedSeq, string agentVersion, DateTime nowUtc)
    {
        var p = new List<string>();
        if (body == null || body.Length > MaxBytes || body.Length == 0)
            return new(false, ["크기(0 또는 256KB 넘음)"], null);
        // 384 bytes is the length of an RSA-3072 signature (3072 / 8), so any other length cannot
        // verify and is refused before any key work.
        if (sig == null || sig.Length != 384) return new(false, ["서명 형식"], null);

        // 1) 믿는 키 거름망 — 키를 모르는 팩은 여기서 탈락한다.
        bool signed = trusted.FirstOrDefault(k =>
        {
            try
            {
                using var rsa = RSA.Create();
                // Requiring read to equal the blob length rejects key blobs with trailing bytes,
                // and the size check keeps smaller trusted keys from being accepted.
                rsa.ImportSubjectPublicKeyInfo(k, out var read);
                return read == k.Length && rsa.KeySize == 3072 &&
                       rsa.VerifyHash(Digest(body), sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
            }
            catch (CryptographicException) { return false; }
        }) != null;
        if (!signed) return new(false, ["서명 불일치 (믿는 키로 서명되지 않음)"], null);

        ContentPack? pack;
        // Verification runs on the received bytes, so these options only affect field mapping and
        // never the signed data.
        try { pack = JsonSerializer.Deserialize<ContentPack>(body, Json); }
        catch (JsonException) { return new(false, ["형식(JSON)"], null); }
        if (pack == null) return new(false, ["형식(빈 팩)"], null);

        if (pack.V != 1) p.Add("형식 버전 " + pack.V);
        if (!Regex.IsMatch(pack.Id ?? "", @"^SP-\d{4}\.(0[1-9]|1[0-2])\.\d{1,4}$")) p.Add("이름 형식(SP-yyyy.mm.n)");
        if (pack.Seq <= installedSeq) p.Add($"순번 {pack.Seq} ≤ 설치된 순번 {installedSeq} (옛 팩·되풀이)");
        if (pack.ExpiresUtc <= nowUtc) p.Add($"유효기간 지남 ({pack.ExpiresUtc:yyyy-MM-dd})");
        // Allows ten minutes of clock skew between the signer and this host.
        if (pack.CreatedUtc > nowUtc.AddMinutes(10)) p.Add("만든 시각이 미래");
        // If MinAgent does not parse, the check is skipped. An agent version such as "2.1.0-rc
        // build" is cut to "2.1.0" before comparing.
        if (Version.TryParse(pack.MinAgent, out var min)
            && Version.TryParse(agentVersion.Split(' ')[0].Split('-')[0], out var cur) && cur < min)
            p.Add("Agent " + pack.MinAgent + " 이상 필요");

        // 2) 팩 안의 내용 — 코드가 검사하는 일은 여기까지다. 제안의 약함은 받아들인다.
        p.AddRange(ContentProblems(pack));
        // A pack is returned only when no problem at all was found.
        return new(p.Count == 0, p, p.Count == 0 ? pack : null);
    }

    // 팩 안의 모든 문제(표시용으로 몰아 보여준다).
    public static List<string> ContentProblems(ContentPack p)
    {
        var problems = new List<string>();
        var builtIn = SecurityRuleBook.Rules.Select(r => r.Id).ToHashSet(StringComparer.Ordinal);
        var ids = new HashSet<string>(StringComparer.Ordinal);

        if ((p.CmdRules?.Count ?? 0) > MaxCmdRules) problems.Add($"새 규칙 {p.CmdRules!.Count}개 > {MaxCmdRules}");
        foreach (var r in p.CmdRules ?? [])
        {
            if (!Regex.IsMatch(r.Id ?? "", @"^p-[a-z0-9-]{2,40}$")) problems.Add("규칙 이름 " + r.Id);
            if (!ids.Add(r.Id ?? "") || builtIn.Contains(r.Id ?? "")) problems.Add("규칙 이름 중복 " + r.Id);
            // NaN fails both range comparisons, so it needs its own test.
            if (r.C0 < 0.05 || r.C0 > 0.95 || double.IsNaN(r.C0)) problems.Add($"규칙 {r.Id} c0 {r.C0}");
            if (string.IsNullOrWhiteSpace(r.Title) || r.Title.Length > 60) problems.Add("규칙 " + r.Id + " 제목");
            // An empty or overlong pattern is not compiled, so it gets one problem only.
            if (string.IsNullOrEmpty(r.Pattern) || r.Pattern.Length > MaxPattern) { problems.Add("규칙 " + r.Id + " 패턴 길이"); continue; }
            try
            {
                // The timeout turns catastrophic backtracking into a rejection at check time.
                var rx = new Regex(r.Pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, RegexTimeout);
                // A pattern that matches an empty line, a common service command line or a bare
                // program name would fire on nearly every host, so it is refused.
                if (rx.IsMatch("") || rx.IsMatch("C:\\Windows\\System32\\svchost.exe -k netsvcs -p") ||
                    rx.IsMatch("notepad.exe"))
                    problems.Add("규칙 " + r.Id + " 패턴이 너무 넓음");
            }
            catch (ArgumentException) { problems.Add("규칙 " + r.Id + " 패턴 오류"); }
            catch (RegexMatchTimeoutException) { problems.Add("규칙 " + r.Id + " 패턴이 너무 느림"); }
        }
        foreach (var q in p.Priors ?? [])
        {
            // Priors may name rules added by this same pack, so the CmdRules loop must fill ids
            // first.
            if (!builtIn.Contains(q.Rule) && !ids.Contains(q.Rule)) problems.Add("모르는 규칙의 신뢰도 " + q.Rule);
            if (q.C0 < 0.05 || q.C0 > 0.95 || double.IsNaN(q.C0)) problems.Add($"신뢰도 범위 {q.Rule} {q.C0}");
        }
        var dis = p.Disable ?? [];
        if (dis.Any(d => !builtIn.Contains(d) && !ids.Contains(d))) problems.Add("모르는 규칙 끄기");
        // Only built-in rules count toward the limit, and a repeated id counts once per
        // occurrence. Disabling the pack's own rules is unlimited.
        if (dis.Count(builtIn.Contains) > MaxDisableBuiltIn)
            problems.Add($"기본 규칙을 {MaxDisableBuiltIn}개 넘게 끌 수 없음 (탐지를 눈멀게 하는 팩 방지)");

        if ((p.Words?.Count ?? 0) > MaxWords) problems.Add($"낱말 {p.Words!.Count}개 > {MaxWords}");
        foreach (var w in p.Words ?? [])
        {
            if (w.Word == null || w.Word.Length < 2 || w.Word.Length > 20) problems.Add("낱말 길이 " + w.Word);
            if (SymptomCatalog.Get(w.SymptomId) == null) problems.Add("모르는 증상 " + w.SymptomId);
        }
        return problems;
    }

    // 기반 사전 + 팩 낱말(사용자 낱말이 우선 — 겹치면 팩 쪽을 버린다).
    public static SymptomLexicon WithWords(SymptomLexicon local, ContentPack? p)
    {
        if (p == null || p.Words == null || p.Words.Count == 0) return local;
        // The list is copied so the caller's lexicon is never changed.
        var merged = new SymptomLexicon { Entries = local.Entries.ToList() };
        // 같은 낱말·같은 증상은 건너뛰고 다른 증상은 같이 들인다 — 통째로 건너뛰면 팩 낱말이 조용히 사라진다.
        foreach (var w in p.Words)
            if (!merged.Entries.Any(e => e.Word == w.Word && e.SymptomId == w.SymptomId))
                merged.Entries.Add(new LexEntry(w.Word, w.SymptomId, 0, 1.0, p.CreatedUtc, false));
        return merged;
    }
}

public sealed class ContentPackStore(string logDir)
{
    readonly string _dir = Path.Combine(logDir, "packs");
    public string ActiveDir => Path.Combine(_dir, "active");
    public string PreviousDir => Path.Combine(_dir, "previous");
    string SeqFile => Path.Combine(_dir, "seq.txt");

    /// <summary>
    /// A missing or unreadable file counts as sequence 0.
    /// </summary>
    public int InstalledSeq()
        => File.Exists(SeqFile) && int.TryParse(File.ReadAllText(SeqFile).Trim(), out var v) ? v : 0;

    // 불러올 때마다 재검증한다 — 밤새 깨진 파일이 낮에 되살아나는 일을 막는다.
    public (ContentPack? Pack, string Reason) LoadActive(IReadOnlyList<byte[]> trusted, string agentVersion, DateTime nowUtc)
    {
        var pj = Path.Combine(ActiveDir, "pack.json");
        var sg = Path.Combine(ActiveDir, "pack.sig");
        if (!File.Exists(pj) || !File.Exists(sg)) return (null, "학습팩 없음 (기본 규칙만 사용)");
        // Seq 하한을 주지 않는 호출이다: 고립 Seq는 순번 하나로 기기의 팩을 굳힌다.
        var v = ContentPacks.Verify(File.ReadAllBytes(pj), File.ReadAllBytes(sg),
            trusted, int.MinValue, agentVersion, nowUtc);
        if (!v.Ok) return (null, "설치된 학습팩을 쓰지 않음: " + v.Text);
        return (v.Pack, $"학습팩 {v.Pack!.Id} (순번 {v.Pack.Seq})");
    }

    public void Install(byte[] body, byte[] sig, int seq)
    {
        Directory.CreateDirectory(_dir);
        // Only one earlier pack is kept. The old previous copy is dropped before active takes its
        // place.
        if (Directory.Exists(PreviousDir))
            Directory.Delete(PreviousDir, true);
        if (Directory.Exists(ActiveDir))
            Directory.Move(ActiveDir, PreviousDir);
        Directory.CreateDirectory(ActiveDir);
        File.WriteAllBytes(Path.Combine(ActiveDir, "pack.json"), body);
        File.WriteAllBytes(Path.Combine(ActiveDir, "pack.sig"), sig);
        // The sequence file is written last, after both pack files exist.
        File.WriteAllText(SeqFile, seq.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    public string Rollback()
    {
        if (!Directory.Exists(ActiveDir)) return "설치된 학습팩 없음";
        // seq.txt is left unchanged here.
        Directory.Delete(ActiveDir, true);
        if (Directory.Exists(PreviousDir))
        {
            Directory.Move(PreviousDir, ActiveDir);
            return "이전 학습팩으로 되돌림";
        }
        return "학습팩을 빼고 기본 규칙만 사용";
    }
}

public sealed record DistManifest(int V, string PackId, int Seq, int Percent, bool Stopped, string StopReason,
    DateTime UpdatedUtc, string PackB64, string SigB64);

public sealed record DistHealth(string Action /* none|stop|shrink */, string Basis,
    double? PilotFalseRate, double? BaseFalseRate, int PilotJudged, int BaseJudged);
