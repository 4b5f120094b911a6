using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Zennerix.Core.AI;

/// <summary>학습 팩 — 운영센터가 직접 실험한 지식만 묶어 보낸다.
/// 사전값(Prior)이 바뀌는 것은 현장 판정으로 올라온 것과 같으니 코드 서명을 건다.
///  ① 오염 방지: 팩은 회사별 표본에서 한 회사의 기여를 상한 안으로 깎아 만든다.
///  ② 되돌림: 이전 팩 식별자를 남겨 두어 되돌릴 수 있다.</summary>
public sealed record PackEntry(string Kind, string Key, int Resolved, int Attempted, double Prior, int Companies, double MaxCompanyShare);

public sealed record LearningPack(string Id, string MinAgent, System.DateTime CreatedUtc,
    List<PackEntry> Entries, string Signature = "")
{
    /// <summary>팩 종류 — 검사 때 이 목록에 없는 종류는 걸러진다.</summary>
    public static readonly string[] Kinds = { "diag", "sec" };

    /// <summary>돌림 표식 — 서명되는 바이트(Signature만 뺀다). 팩 안이 다르면 식별자도 다르다.</summary>
    public byte[] Canonical()
    {
        // The signature is blanked so that signing and verifying hash the same bytes. A pack that
        // already has a signature still gives the same canonical bytes.
        var copy = this with { Signature = "" };
        return System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(copy);
    }
    public string HashOf() => System.Convert.ToHexString(SHA256.HashData(Canonical()));
}

public sealed record PackCheck(bool Ok, List<string> Problems)
{
    public string Text => Ok ? "통과" : string.Join(" / ", Problems);
}

public static class LearningPacks
{
    public static LearningPack Sign(LearningPack p, ECDsa key) => p with
    { Signature = System.Convert.ToBase64String(key.SignData(p.Canonical(), HashAlgorithmName.SHA256)) };

    public static bool VerifySignature(LearningPack p, ECDsa publicKey)
    {
        // An unsigned pack fails without calling VerifyData.
        if (string.IsNullOrEmpty(p.Signature)) return false;
        try { return publicKey.VerifyData(p.Canonical(), System.Convert.FromBase64String(p.Signature), HashAlgorithmName.SHA256); }
        catch (System.FormatException) { return false; }   // Base64가 아닌 서명 값은 에러가 아니라 '불일치'
    }

    /// <summary>게시 전·수신 후 검사: 서명, 이름, 버전, 종류, 값의 범위, 표본 수, 한 회사 상한.</summary>
    public const double CompanyCap = 0.05;
    public const int MinAttempted = 30;
    public const int MinCompanies = 3;

    public static PackCheck Validate(LearningPack p, ECDsa publicKey, string agentVersion)
    {
        var bad = new List<string>();
        if (!VerifySignature(p, publicKey)) bad.Add("서명 불일치");
        // Four-digit year, month 01–12, then an optional numeric suffix.
        if (!Regex.IsMatch(p.Id, @"^LP-\d{4}\.(0[1-9]|1[0-2])(\.\d+)?$")) bad.Add("이름 형식(LP-yyyy.mm)");
        // A pre-release tag after '-' is dropped, so "2.3.1-beta" compares as 2.3.1. If either
        // version fails to parse, this check adds nothing.
        if (System.Version.TryParse(p.MinAgent, out var min) && System.Version.TryParse(agentVersion.Split('-')[0], out var mine) && mine < min)
            bad.Add($"Agent {p.MinAgent} 이상 필요");
        var seen = new HashSet<string>();
        foreach (var e in p.Entries)
        {
            var id = $"{e.Kind}:{e.Key}";
            // Each extra occurrence of a kind:key pair is reported, and the other checks still run
            // on it.
            if (!seen.Add(id)) bad.Add($"중복 {id}");
            if (Array.IndexOf(LearningPack.Kinds, e.Kind) < 0) bad.Add($"종류 {id}");
            if (e.Resolved < 0 || e.Attempted < 0 || e.Resolved > e.Attempted) bad.Add($"건수 {id}");
            // NaN is false against both bounds, so it needs its own test.
            if (e.Prior is < 0 or > 1 || double.IsNaN(e.Prior)) bad.Add($"사전값 {id}");
            if (e.Attempted < MinAttempted || e.Companies < MinCompanies)
                bad.Add($"표본 부족 {id} ({e.Attempted}건·{e.Companies}개사)");
            // 상한에는 반올림 여유(0.001)를 둔다 — Aggregate가 기여 비율을 소수 넷째 자리로 반올림하기 때문.
            if (e.MaxCompanyShare > EffectiveCap(e.Companies) + 0.001)
                bad.Add($"회사 기여 {e.MaxCompanyShare * 100:0.0}% > 상한 {EffectiveCap(e.Companies) * 100:0.0}% {id}");
        }
        // Every problem is collected; Ok is true only when none were found.
        return new PackCheck(bad.Count == 0, bad);
    }

    /// <summary>회사 수가 적을 때의 유효 상한 — 회사가 늘수록 CompanyCap로 내려간다.
    /// 검사(Validate)와 집계(Aggregate)가 같은 식을 쓴다 — 운영자가 보는 숫자와 실제 상한이 어긋나지 않게.</summary>
    public static double EffectiveCap(int companies) => companies > 0 ? Math.Max(CompanyCap, 1.0 / companies) : 1.0;

    /// <summary>회사별 표본으로 팩 한 항목을 만든다 — 한 회사의 기여 비율이 상한을 넘으면 그 회사의 가중치를 깎아 상한 안으로 되돌린다(오염 방지).</summary>
    public static PackEntry Aggregate(string kind, string key, double prior,
        IReadOnlyDictionary<string, (int r, int a)> byCompany)
    {
        // Companies with zero attempts are left out of both the company count and the cap.
        var parts = byCompany.Where(x => x.Value.a > 0).Select(x => (co: x.Key, r: (double)x.Value.r, a: (double)x.Value.a)).ToList();
        // With no samples the prior is kept with zero counts, which Validate then rejects as too
        // few samples.
        if (parts.Count == 0) return new PackEntry(kind, key, 0, 0, prior, 0, 0.0);
        // 3 companies give a cap of 1/3, 10 give 0.1, and 20 or more give CompanyCap.
        var cap = EffectiveCap(parts.Count);
        var w = parts.Select(_ => 1.0).ToArray();                 // 가중치(≥0)
        // Cutting one company can push another over the cap, so the passes repeat until a pass
        // changes nothing, up to 50 times.
        for (var it = 0; it < 50; it++)
        {
            var changed = false;
            var att0 = parts.Select((x, i) => x.a * w[i]).Sum();
            for (var i = 0; i < parts.Count; i++)
            {
                var ci = parts[i].a * w[i]; var rest = att0 - ci;
                // The new weight sets this company's share to exactly cap. With cap 0.25 and
                // attempts 100/10/10/10: rest is 30, w becomes 0.1, weighted attempts are 10, and
                // the share is 10/40 = 0.25. att0 is updated so later companies see the reduced
                // total.
                if (ci / att0 > cap + 1e-12 && rest > 0) { w[i] = cap * rest / (parts[i].a * (1 - cap)); changed = true; att0 = rest + parts[i].a * w[i]; }
            }
            if (!changed) break;
        }
        var att = parts.Select((x, i) => x.a * w[i]).Sum();
        var resolved = parts.Select((x, i) => x.r * w[i]).Sum();
        var maxShare = parts.Select((x, i) => x.a * w[i] / att).Max();
        // maxShare is rounded to four decimals; Validate allows 0.001 of slack for this.
        return new PackEntry(kind, key, (int)Math.Round(resolved), (int)Math.Round(att), prior, parts.Count, Math.Round(maxShare, 4));
    }
}

/// <summary>되돌림 — 팩은 단계(5→25→100%)를 밟아 넓히고, 약한 팩은 되돌린다. 조치 사고 0건이고 해결률이 기준보다 크게 뒤처지지 않을 때만 전진.</summary>
public sealed class PackRollout
{
    public static readonly int[] Stages = { 5, 25, 100 };

    /// <summary>되돌릴 이전 팩 식별자.</summary>
    public string PreviousPackId { get; init; }
    public string PackId { get; init; } = "";
    public int Stage { get; private set; }
    public bool RolledBack { get; private set; }
    public string Reason { get; private set; } = "";

    /// <summary>
    /// After rollback Percent is 0 whatever Stage holds.
    /// </summary>
    public int Percent => RolledBack ? 0 : Stages[Stage];
    /// <summary>대상 기기는 안정 해시로 고른다 — 같은 기기는 늘 같은 쪽.</summary>
    public bool Includes(string deviceId) => !RolledBack && AiMath.Bucket(deviceId, PackId) < Percent;

    /// <summary>조치 사고가 있거나 해결률이 기준보다 허용치(기본 5%p) 넘게 뒤처지면 되돌리고, 아니면 다음 단계.</summary>
    public string Evaluate(int pilotResolved, int pilotAttempted, int baseResolved, int baseAttempted,
        int fixIncidents, double tolerance = 0.05, int minSamples = 20)
    {
        // Rollback is final; nothing clears RolledBack.
        if (RolledBack) return "되돌림 완료";
        // Fix incidents roll back at once, even before enough samples exist.
        if (fixIncidents > 0) { Roll($"조치 사고 {fixIncidents}건"); return "되돌림"; }
        // Too few samples neither advances nor rolls back.
        if (pilotAttempted < minSamples || baseAttempted < minSamples) return "표본 대기";
        double p = (double)pilotResolved / pilotAttempted, b = (double)baseResolved / baseAttempted;
        // With base 0.80 and tolerance 0.05, a pilot below 0.75 rolls back; exactly 0.75 passes.
        if (p < b - tolerance) { Roll($"해결률 {p * 100:0.0}% < 기준 {b * 100:0.0}% − {tolerance * 100:0}%"); return "되돌림"; }
        // Each call advances at most one stage.
        if (Stage < Stages.Length - 1) { Stage++; return $"{Stages[Stage]}% 로 확대"; }
        return "전체 적용 유지";
    }

    public void Roll(string why) { RolledBack = true; Reason = why; }
}
