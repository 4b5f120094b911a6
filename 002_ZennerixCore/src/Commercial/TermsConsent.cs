using System;
using System.Collections.Generic;
using System.Linq;

namespace Zennerix.Core.Commercial;

/// <summary>
/// 약관·개인정보·서버전송 동의.
/// 
/// 서버는 약관의 "문구"를 바꿀 수 있다 — 그러면 당시 앱이 표시했던
/// 문구로는 이후 동의가 유효하지 않다. 그래서 **항목별 버전과 해시**를
/// 함께 적는다. 나중에 어떤 내용에 동의했는지 증명할 수 있게.
/// </summary>
public static class TermsConsent
{
    public const string Terms = "terms";
    public const string Privacy = "privacy";
    public const string Summary = "anon-summary";

    /// <summary>사용자가 누른 동의 항목.</summary>
    public static ConsentRecord Record(
        string edition, IEnumerable<TermsDoc> docs, IReadOnlySet<string> agreed,
        DateTime nowUtc)
    {
        // Materialized once because the list is walked twice: once for the required check, once
        // for the items.
        var list = docs.ToList();
        foreach (var d in list)
            if (d.Required && !agreed.Contains(d.Id))
                throw new InvalidOperationException($"필수 항목 미동의: {d.Title}");

        // Every document gets an item, including declined optional ones with Agreed false. Version
        // and hash are kept so a later text change can be detected.
        return new ConsentRecord(edition,
            list.Select(d => new ConsentItem(d.Id, d.Version, d.Sha256,
                agreed.Contains(d.Id), nowUtc)).ToList());
    }

    public static ConsentStatus Check(ConsentRecord? rec, IEnumerable<TermsDoc> docs)
    {
        var list = docs.ToList();
        var missing = new List<string>();
        var changed = new List<string>();

        foreach (var d in list)
        {
            // If an id appears more than once, the last item wins.
            var it = rec is null ? null :
                     rec.Items.LastOrDefault(i => i.Id == d.Id);
            if (it is null || !it.Agreed) { missing.Add(d.Id); continue; }
            // Only the hash is compared. A new version with identical text still counts as agreed.
            if (it.Sha256 != d.Sha256) changed.Add(d.Id);
        }

        // Blocked if any required document is missing or changed. ReadOnly if only optional ones
        // are. Otherwise Full. An empty document list gives Full.
        var level = list.Where(d => d.Required).All(d =>
                        !missing.Contains(d.Id) && !changed.Contains(d.Id))
                    ? missing.Count == 0 && changed.Count == 0
                        ? ConsentLevel.Full
                        : ConsentLevel.ReadOnly
                    : ConsentLevel.Blocked;

        return new ConsentStatus(level, missing, changed);
    }

    /// <summary>서버 전송 허용 조건.</summary>
    public static bool SummaryAllowed(ConsentRecord? rec, IEnumerable<TermsDoc> docs)
    {
        var s = Check(rec, docs);
        // Upload needs its own item agreed on the current hash, plus no outstanding required
        // document.
        return s.Level != ConsentLevel.Blocked
            && !s.Missing.Contains(Summary)
            && !s.Changed.Contains(Summary);
    }
}
