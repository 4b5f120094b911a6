using System;
using System.Collections.Generic;

namespace Zennerix.Core.AI;

/// <summary>증상 가중치 log-odds 사전값 1건 — (Rule, C0, Basis).</summary>
public sealed record PackRulePrior(string Rule, double C0, string Basis);

/// <summary>명령 카탈로그에 추가할 공격 패턴 1건 — R1~R8 형식(Id, Title, Attack, C0, Pattern).</summary>
public sealed record PackCmdRule(string Id, string Title, string Attack, double C0, string Pattern);

/// <summary>평서문 탐지용 보조어휘 1건 — (Word, SymptomId) 빈도 통계의 재료.</summary>
public sealed record PackWord(string Word, string SymptomId);

/// <summary>인프라 에이전트가 배포하는 업무-콘텐츠 번들. 런타임 코드가 아닌 데이터만 담는다.</summary>
/// <param name="V">콘텐츠팩 스키마 버전(1 고정).</param>
/// <param name="Id">콘텐츠팩 식별자.</param>
/// <param name="Seq">갱신 순번 — 적용 이력의 소비 기준.</param>
/// <param name="MinAgent">배포 최소 요구 에이전트 버전 — SemVer.</param>
/// <param name="CreatedUtc">작성 시각(UTC).</param>
/// <param name="ExpiresUtc">만료 기준 시각(UTC).</param>
/// <param name="Priors">증상 사전값.</param>
/// <param name="Disable">끌 증상통제 항목.</param>
/// <param name="CmdRules">명령 카탈로그 추가분.</param>
/// <param name="Words">보조어휘.</param>
/// <param name="Notes">배경 메모.</param>
public sealed record ContentPack(int V, string Id, int Seq, string MinAgent,
    DateTime CreatedUtc, DateTime ExpiresUtc,
    List<PackRulePrior> Priors,
    List<string> Disable,
    List<PackCmdRule> CmdRules,
    List<PackWord> Words,
    string Notes);

/// <summary>`OpPackLib.Validate`의 판정 — Ok가 true일 때만 Pack이 존재한다(`error==""`에 상응).
/// Text는 `String.Join(" / ", Problems)` 또는 "통과".</summary>
public sealed record PackVerdict(bool Ok, List<string> Problems, ContentPack? Pack)
{
    /// <summary>
    /// When Ok is true, Problems is never read, so entries there never show in Text. When Ok is
    /// false, problems are joined with " / ", so ["a", "b"] gives "a / b" and an empty list gives
    /// an empty string. A null Problems list throws here.
    /// </summary>
    public string Text => Ok ? "통과" : string.Join(" / ", Problems);
}
