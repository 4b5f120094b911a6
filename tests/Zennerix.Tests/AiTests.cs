/*
 * Checks the AI and security core directly, without any service. It covers severity levels and who
 * hears about them, the JSON round trips of the emergency policy and incident state, the
 * replayed-attack rule book, the symptom consult flow and its monthly quota, text scrubbing, and
 * the tamper check on an evidence folder. Enum values in the saved JSON are written by their
 * Korean names. Each test that writes files uses a unique temp path from Temp and deletes it at
 * the end, so tests never share a file.
 */
using System.IO;
using Zennerix.Core.AI;
using Zennerix.Core.Symptoms;

namespace Zennerix.Tests;

public class AiTests
{
    /// <summary>
    /// Eight hex characters of a fresh GUID make each path unique per call; the name suffix only
    /// helps tell the files apart.
    /// </summary>
    private static string Temp(string name) => Path.Combine(Path.GetTempPath(), "zx-ai-" + Guid.NewGuid().ToString("N")[..8] + "-" + name);

    [Fact]
    public void SecLevel_is_ordered_and_the_emergency_policy_stores_it_by_name()
    {
        // A score of 0.6 maps to 경고 and 0.85 to a higher level, so the enum's numeric order
        // carries severity and comparing levels with > is meaningful.
        Assert.Equal(SecLevel.경고, SecurityAi.LevelOf(0.6));
        Assert.True(SecurityAi.LevelOf(0.85) > SecLevel.경고);
        // Audience gives a pair of flags for a level; for 주의 the first is set and the second is
        // not.
        Assert.Equal((true, false), SecurityAi.Audience(SecLevel.주의));

        var file = Temp("emergency.json");
        // The recommended policy is saved with minLevel written as the name 위험 rather than a
        // number, and Load must parse that name back into the enum.
        LocalEmergency.Recommended("kim", new DateTime(2026, 5, 1, 0, 0, 0, DateTimeKind.Utc)).Save(file);
        using (var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(file)))
            Assert.Equal("위험", doc.RootElement.GetProperty("minLevel").GetString());
        Assert.Equal(SecLevel.위험, LocalEmergency.Load(file).MinLevel);
        File.Delete(file);

        // ai_state.json keeps incident states by name and brings them back unchanged.
        var now = DateTime.UtcNow;
        // Correlate turns one antivirus signal scored 0.6 into a list of incidents, and Notify is
        // given the wait that the incident's level calls for, which leaves it in 알림 as the later
        // check shows.
        var inc = SecurityAi.Correlate("pc", [new SecuritySignal("av-threat", "백신 탐지", 0.6, now, "Trojan")])[0];
        inc.Notify(now, SecurityAi.Wait(inc.Level));
        var st = new AiState(); st.Incidents.Add(inc);
        AiStore.Save(file, st);
        Assert.Contains("\"알림\"", File.ReadAllText(file));
        var back = AiStore.Load(file).Incidents.Single();
        // Id, state, level and expiry are compared as one tuple, so a field the store drops or
        // renames fails this single assertion.
        Assert.Equal((inc.Id, SecState.알림, SecLevel.경고, inc.ExpiresUtc), (back.Id, back.State, back.Level, back.ExpiresUtc));
        File.Delete(file);
    }

    [Fact]
    public void Rule_book_catches_every_replayed_attack_and_no_benign_one()
    {
        var now = new DateTime(2026, 5, 1, 12, 0, 0, DateTimeKind.Utc);
        // Every attack scenario must be both detected and matched by a rule, and no benign
        // scenario may raise a false alarm; the scenario Id is the failure message, so a failure
        // names it.
        Assert.All(AttackReplay.All, s => Assert.True(AttackReplay.Run(s, now) is { Detected: true, RuleHit: true }, s.Id));
        Assert.All(AttackReplay.Benign, s => Assert.False(AttackReplay.RunBenign(s, now).falseAlarm, s.Id));
        // A young baseline only learns: the same new startup entry is not reported until it has grown.
        var young = new SecurityBaseline { StartedUtc = now.AddDays(-1) };
        // Scenario r4 produces a new startup entry, and with a baseline started only a day earlier
        // the startup-new rule must stay silent.
        Assert.DoesNotContain(SecurityRuleBook.Evaluate(AttackReplay.All.Single(s => s.Id == "r4").Make(now), young), x => x.RuleId == "startup-new");
    }

    [Fact]
    public void Consult_narrows_to_candidates_confirms_the_pick_and_the_free_plan_has_three_a_month()
    {
        // A vague complaint about slowness must leave between 2 and MaxCandidates candidates, so
        // the engine asks a question instead of confirming straight away.
        var s = ConsultEngine.Begin("컴퓨터가 너무 버벅거려요", new SymptomLexicon());
        Assert.Equal(ConsultStep.Question, s.Step);
        Assert.InRange(s.Candidates.Count, 2, ConsultEngine.MaxCandidates);
        // Answer 1 selects the first candidate, so answers are 1-based: the confirmed id equals
        // Candidates[0].
        ConsultEngine.Answer(s, 1);
        Assert.Equal(ConsultStep.Confirmed, s.Step);
        Assert.Equal(s.Candidates[0].SymptomId, s.Confirmed);

        // The free plan still allows a consult after 2 have been used and refuses at 3, the
        // three-a-month limit; ai-plus still allows one after 300.
        Assert.True(ConsultQuota.Check("free", 2).ok);
        Assert.False(ConsultQuota.Check("free", 3).ok);
        Assert.True(ConsultQuota.Check("ai-plus", 300).ok);
    }

    [Fact]
    public void Scrub_removes_names_and_contact_details_before_a_phrase_is_kept()
    {
        // The known names are given in lower case while the text writes the PC name in upper case,
        // so matching must ignore case; the email, phone number and IP address are removed without
        // being listed.
        var text = Deidentify.Scrub(@"KIM-PC 에서 kim 이 C:\Users\kim\x.docx 를 열면 멈춰요. 연락 kim@corp.kr 010-1234-5678, 192.168.0.7",
            ["kim-pc", "kim"]);
        Assert.DoesNotContain("kim", text, StringComparison.OrdinalIgnoreCase);
        Assert.DoesNotContain("010-1234", text);
        Assert.DoesNotContain("192.168", text);
        Assert.Contains("멈춰요", text);
    }

    [Fact]
    public void Evidence_bundle_verifies_until_a_file_is_changed()
    {
        // An id of ../abc123 must not climb out of the report root: the folder name still ends in
        // 보안사건_abc123.
        var dir = IncidentOrigin.Folder(Temp("reports"), "../abc123");
        Assert.EndsWith("보안사건_abc123", dir);
        IncidentOrigin.WriteBundle(dir, new() { ["사건보고서.txt"] = "보고", ["origin.txt"] = "원격 접속 203.0.113.5" }, DateTime.UtcNow);
        // VerifyBundle returns a list of problems, and an empty list means every file still
        // matches what WriteBundle recorded.
        Assert.Empty(IncidentOrigin.VerifyBundle(dir));
        File.AppendAllText(Path.Combine(dir, "사건보고서.txt"), "!");
        // Appending a single character is enough to break the match, and the problem is reported
        // as the file name followed by 바뀜.
        Assert.Equal(["사건보고서.txt 바뀜"], IncidentOrigin.VerifyBundle(dir));
        // Deleting the parent folder removes the whole temp reports root that Folder created.
        Directory.Delete(Path.GetDirectoryName(dir)!, true);
    }
}
