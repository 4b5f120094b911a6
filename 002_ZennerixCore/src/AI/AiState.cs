using Zennerix.Core.Commercial;

namespace Zennerix.Core.AI;

/// <summary>
/// AI 기능의 상태 파일(ai_state.json) 내용 — 보안 사건·규칙 기억·기준선·미끼 파일, 상담 횟수·문장,
/// 학습 사전, 학습 요약 동의, 학습팩 자동 확인 상태. 읽고 쓰기는 <see cref="AiStore"/>.
/// </summary>
public sealed class AiState
{
    public List<SecurityIncident> Incidents { get; set; } = new();
    /// <summary>사람이 닫은 사건으로 배운 규칙별 신뢰도.</summary>
    public Dictionary<string, RuleStat> RuleStats { get; set; } = new();
    public SecurityBaseline Baseline { get; set; } = new();
    public List<CanaryFile> Canaries { get; set; } = new();
    public DateTime? LastScanUtc { get; set; }

    /// <summary>이번 달 상담 횟수. 달이 바뀌면 <see cref="AiStore.RollMonth"/>가 0으로 돌린다.</summary>
    public int ConsultsThisMonth { get; set; }
    /// <summary>ConsultsThisMonth가 세는 달 ("yyyy-MM").</summary>
    public string ConsultMonth { get; set; } = "";
    /// <summary>상담 문장(개인정보를 지운 것) — 학습 사전의 재료.</summary>
    public List<PhraseSample> Samples { get; set; } = new();
    public SymptomLexicon Lexicon { get; set; } = new();

    public ConsentRecord? LearnConsent { get; set; }

    /// <summary>단계 배포 순번의 씨앗 — 한 번 만들면 바꾸지 않는다.</summary>
    public string RolloutId { get; set; } = "";
    /// <summary>학습팩 자동 설치를 사전 승인한 사람. 비었으면 확인·대기만.</summary>
    public string PackAutoBy { get; set; } = "";
    public DateTime? PackAutoSinceUtc { get; set; }
    public DateTime? PackLastCheckUtc { get; set; }
    public string PackCheckNote { get; set; } = "";
    /// <summary>사람 승인을 기다리는 학습팩 이름. 없으면 빈 문자열.</summary>
    public string PackPendingId { get; set; } = "";
}
