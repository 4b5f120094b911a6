using Zennerix.Core.Symptoms;

namespace Zennerix.Core.AI;

/// <summary>상담이 어디에 있는지: 사람에게 고르라고 묻는 중 / 증상 확정 / 맞는 증상 없음.</summary>
public enum ConsultStep { Question, Confirmed, NoMatch }

/// <summary>증상 후보 하나 — 점수와 그 근거.</summary>
public sealed record ConsultCandidate(string SymptomId, string Title, double Score, string Basis);

/// <summary>상담 한 번. 후보·질문·진행 기록과, 확정되면 그 증상 ID.</summary>
public sealed class ConsultSession
{
    public List<ConsultCandidate> Candidates { get; } = new();
    public ConsultStep Step { get; set; }
    /// <summary>지금 사람에게 보여 줄 한 줄 — 질문이거나, 확정·실패 안내.</summary>
    public string Question { get; set; } = "";
    public List<string> Log { get; } = new();
    public string? Confirmed { get; set; }
}

/// <summary>
/// 규칙 기반 상담: 평소 말로 적은 증상을 증상 목록의 후보로 좁히고(증상 이름·연관 어구 점수 + 학습 사전),
/// 후보가 하나로 분명하면 바로 확정하고, 아니면 번호로 고르게 한다. 언어 모델은 쓰지 않는다.
/// </summary>
public static class ConsultEngine
{
    /// <summary>보여 줄 후보 수.</summary>
    public const int MaxCandidates = 3;
    /// <summary>후보가 하나뿐일 때 묻지 않고 확정하는 점수 (연관 어구 1개 + 긴 어구, 또는 2개 이상).</summary>
    public const double SureScore = 0.6;
    /// <summary>학습 사전 낱말 하나의 점수 — 연관 어구 하나와 같다(검증을 거친 낱말만 사전에 있다).</summary>
    public const double WordScore = 0.4;

    public static ConsultSession Begin(string text, SymptomLexicon words)
    {
        var s = new ConsultSession();
        var found = SymptomMatcher.Match(text, 10)
            .Select(m => new ConsultCandidate(m.Symptom.Id, m.Symptom.Title, m.Score,
                m.Score >= 1.0 && m.Hits.SequenceEqual([m.Symptom.Title]) ? "증상 이름 일치" : "연관 어구: " + string.Join(", ", m.Hits)))
            .ToList();
        // 학습 사전은 규칙을 대신하지 않는다 — 규칙이 못 잡은 증상에만 씨앗 점수를 준다.
        foreach (var (id, hits) in words.Boost(text))
        {
            if (found.Any(c => c.SymptomId == id) || SymptomCatalog.Get(id) is not { } sym) continue;
            found.Add(new ConsultCandidate(id, sym.Title, Math.Min(1.0, WordScore * hits.Count), "학습 낱말: " + string.Join(", ", hits)));
        }
        s.Candidates.AddRange(found.OrderByDescending(c => c.Score).ThenBy(c => c.SymptomId, StringComparer.Ordinal).Take(MaxCandidates));
        s.Log.Add($"규칙 매칭: 후보 {s.Candidates.Count}개");

        if (s.Candidates.Count == 0)
        {
            s.Step = ConsultStep.NoMatch;
            s.Question = "맞는 증상을 찾지 못했습니다. 언제부터, 무엇을 할 때 그런지 조금 더 적어 주세요.";
            s.Log.Add("후보 없음 — 문장은 새 증상 후보 학습에만 씀");
        }
        else if (s.Candidates.Count == 1 && s.Candidates[0].Score >= SureScore)
            Confirm(s, s.Candidates[0], $"후보가 하나이고 점수 {s.Candidates[0].Score:0.00} ≥ {SureScore:0.00} → 바로 확정");
        else
        {
            s.Step = ConsultStep.Question;
            s.Question = "어느 쪽에 가까운가요? " + string.Join("  ", s.Candidates.Select((c, i) => $"{i + 1}) {c.Title}")) + "  0) 모두 아님";
        }
        return s;
    }

    /// <summary>사람의 답. 1부터 센 후보 번호면 그 증상으로 확정, 0이나 범위 밖이면 확정하지 않는다.</summary>
    public static void Answer(ConsultSession s, int choice)
    {
        if (s.Step != ConsultStep.Question) throw new InvalidOperationException("묻는 중이 아님: " + s.Step);
        if (choice >= 1 && choice <= s.Candidates.Count)
        {
            Confirm(s, s.Candidates[choice - 1], $"{choice}번을 고름");
            return;
        }
        s.Step = ConsultStep.NoMatch;
        s.Question = "후보 중에 맞는 증상이 없었습니다. 증상을 조금 더 자세히 적어 다시 상담해 주세요.";
        s.Log.Add($"답 {choice}: 모두 아님 — 확정하지 않음");
    }

    static void Confirm(ConsultSession s, ConsultCandidate c, string why)
    {
        s.Step = ConsultStep.Confirmed;
        s.Confirmed = c.SymptomId;
        s.Question = $"증상 「{c.Title}」(으)로 봅니다.";
        s.Log.Add($"{why} → 「{c.Title}」 ({c.Basis})");
    }
}

/// <summary>AI 상담 횟수 — 무료판은 월 3회, 서버 관리("ai-plus")는 제한 없음.</summary>
public static class ConsultQuota
{
    public const int FreePerMonth = 3;

    /// <summary>이번 상담을 해도 되는지와, 사람에게 보여 줄 한 줄. used = 이번 달 이미 한 횟수.</summary>
    public static (bool ok, string text) Check(string plan, int used)
    {
        if (plan == "ai-plus") return (true, $"AI 상담: 이번 달 {used + 1}번째 (서버 관리 — 횟수 제한 없음)");
        return used < FreePerMonth
            ? (true, $"AI 상담: 이번 달 {used + 1}/{FreePerMonth}회 (무료판)")
            : (false, $"무료판 AI 상담은 월 {FreePerMonth}회입니다 — 이번 달 {used}회를 모두 썼습니다. 다음 달 1일에 다시 쓸 수 있습니다.");
    }
}
