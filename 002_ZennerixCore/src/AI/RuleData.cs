namespace Zennerix.Core.AI;

/// <summary>
/// 탐지 규칙이 이 PC에서 판정될 수 있는지 — 규칙마다 필요한 기록(둘 이상이면 그중 하나)이 있다.
/// 필요한 기록이 모두 꺼져 있으면 "판정 불가"(blind), 켜진 것은 없고 확인 못 한 것이 있으면 "확인 못 함"(unknown).
/// 기록이 필요 없는 규칙(미끼 파일·시작 프로그램·새 서비스·백신 상태)은 늘 판정할 수 있다.
/// </summary>
public static class RuleData
{
    enum Source { Cmd4688, Ps4104, SecurityLog, Defender, Proc4688 }

    static readonly Dictionary<string, Source[]> Needs = new(StringComparer.Ordinal)
    {
        ["av-threat"] = [Source.Defender],
        ["cred-dump"] = [Source.Cmd4688, Source.Defender],
        ["rdp-bruteforce"] = [Source.SecurityLog],
        ["admin-add"] = [Source.SecurityLog],
        ["ps-encoded"] = [Source.Cmd4688, Source.Ps4104],
        ["shadow-delete"] = [Source.Cmd4688],
        ["log-clear"] = [Source.SecurityLog],
        ["av-tamper"] = [Source.Defender],
        ["lolbin-download"] = [Source.Cmd4688],
        ["defense-off-cmd"] = [Source.Cmd4688, Source.Ps4104],
        ["masquerade"] = [Source.Proc4688],
        ["account-new"] = [Source.SecurityLog],
    };

    /// <summary>학습팩 규칙은 명령줄에서 찾는다.</summary>
    static readonly Source[] PackRule = [Source.Cmd4688, Source.Ps4104];

    static string Name(Source s) => s switch
    {
        Source.Cmd4688 => "명령줄 기록(4688) 꺼짐",
        Source.Ps4104 => "PowerShell 기록(4104) 꺼짐",
        Source.SecurityLog => "보안 로그를 읽을 수 없음",
        Source.Defender => "Defender 기록 없음",
        _ => "프로세스 생성 기록(4688) 꺼짐",
    };

    static bool? State(DataReadiness r, Source s) => s switch
    {
        Source.Cmd4688 => r.Cmd4688,
        Source.Ps4104 => r.Ps4104,
        Source.SecurityLog => r.SecurityLog,
        Source.Defender => r.Defender,
        _ => r.Proc4688,
    };

    public static (List<(RuleDef rule, string why)> blind, List<RuleDef> unknown) Check(DataReadiness r, ContentPack? pack)
    {
        var blind = new List<(RuleDef rule, string why)>();
        var unknown = new List<RuleDef>();
        var packIds = (pack?.CmdRules ?? []).Select(x => x.Id).ToHashSet(StringComparer.Ordinal);
        foreach (var rule in SecurityRuleBook.AllRules(pack))
        {
            var needs = Needs.TryGetValue(rule.Id, out var n) ? n : packIds.Contains(rule.Id) ? PackRule : [];
            if (needs.Length == 0) continue;
            var states = needs.Select(s => State(r, s)).ToList();
            if (states.Contains(true)) continue;
            if (states.All(s => s == false)) blind.Add((rule, string.Join(" · ", needs.Select(Name))));
            else unknown.Add(rule);
        }
        return (blind, unknown);
    }
}
