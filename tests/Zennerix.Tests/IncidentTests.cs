/*
 * Tests IncidentEngine, which folds signals into incidents kept in an IncidentFile. Signals are
 * grouped by an incident type derived from them, so repeats of one type update a single open
 * incident. A type closed within 30 days reopens under the same id, while a later one starts anew.
 * Recorded repairs are judged by what follows them: Tick closes incidents that stay quiet after a
 * repair, and Learn turns outcomes into per-type statistics.
 */
using System.IO;
using Zennerix.Core.Incidents;
using Zennerix.Core.Planning;

namespace Zennerix.Tests;

public class IncidentTests
{
    private static readonly DateTime T0 = new(2026, 3, 2, 9, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Every signal from this helper is a firewall check of severity 위험; only the time and the
    /// value vary.
    /// </summary>
    private static Signal Check(DateTime at, string value) =>
        new(at, "점검", "보안|Windows 방화벽", "Windows 방화벽", value, "위험");

    [Fact]
    public void Recurring_signals_of_one_type_stay_one_incident()
    {
        var f = new IncidentFile();
        var first = IncidentEngine.Ingest(f, Check(T0, "꺼짐"));
        var same = IncidentEngine.Ingest(f, Check(T0.AddMinutes(5), "꺼짐"));
        // A different value of the same check still maps to firewall-off, so it joins the existing
        // incident instead of opening another.
        var other = IncidentEngine.Ingest(f, Check(T0.AddMinutes(10), "공용 프로필 꺼짐"));

        Assert.True(first.IsNew);
        Assert.Equal("firewall-off", first.Incident!.TypeId);
        // The id combines the first-seen day with a four-digit sequence number.
        Assert.Equal("INC-20260302-0001", first.Incident.Id);
        Assert.True(same.Persisting);
        Assert.False(other.IsNew);
        Assert.Single(f.Items);
        // Three signals leave Count at 2, and LastSeen at the newest signal.
        Assert.Equal(2, f.Items[0].Count);
        Assert.Equal(T0.AddMinutes(10), f.Items[0].LastSeen);
    }

    [Fact]
    public void A_type_closed_within_30_days_reopens_and_survives_the_file()
    {
        var f = new IncidentFile();
        string id = IncidentEngine.Ingest(f, Check(T0, "꺼짐")).Incident!.Id;
        Assert.True(IncidentEngine.Resolve(f, id, "사용자", T0.AddHours(1)));
        // LastValues is cleared so the next identical value is not taken as the same ongoing
        // reading.
        f.Items[0].LastValues.Clear();

        // Ten days after closing is inside the 30-day window, so the same id reopens with one
        // recurrence and a second episode start.
        var again = IncidentEngine.Ingest(f, Check(T0.AddDays(10), "꺼짐"));

        Assert.True(again.Reopened);
        Assert.Equal(id, again.Incident!.Id);
        Assert.Equal(1, again.Incident.Recurrences);
        Assert.Equal([T0, T0.AddDays(10)], again.Incident.Episodes);

        var file = Path.Combine(Path.GetTempPath(), "zx-inc-" + Guid.NewGuid() + ".json");
        IncidentStore.Save(file, f);
        // The open state is written to JSON by its name.
        Assert.Contains("\"Open\"", File.ReadAllText(file));
        var back = IncidentStore.Load(file);
        File.Delete(file);
        Assert.True(back.Items[0].IsOpen);
        // Seq is saved too, so new ids keep counting after a reload.
        Assert.Equal(1, back.Seq);

        Assert.True(IncidentEngine.Resolve(f, id, "사용자", T0.AddDays(11)));
        f.Items[0].LastValues.Clear();
        // Closed on day 11 and seen again on day 45, 34 days later, which is beyond the window, so
        // a new incident is created.
        Assert.True(IncidentEngine.Ingest(f, Check(T0.AddDays(45), "꺼짐")).IsNew);
    }

    [Fact]
    public void A_repair_is_learned_as_worked_or_failed_from_what_follows_it()
    {
        var f = new IncidentFile();
        var quiet = IncidentEngine.Ingest(f, Check(T0, "꺼짐")).Incident!;
        IncidentEngine.RecordAction(f, IncidentEngine.MethodOf(FixKey.FirewallOn), "성공", "자동", T0.AddHours(1), FixKey.FirewallOn);
        var noisy = IncidentEngine.Ingest(f, new Signal(T0, "알림", "디스크 꽉 참 (C:)", "디스크 꽉 참 (C:)", "", "경고")).Incident!;
        IncidentEngine.RecordAction(f, "manual", "성공", "사용자", T0.AddHours(1), typeHint: noisy.TypeId);

        // At 26 hours Tick closes both repaired incidents; the firewall one is resolved at 25
        // hours, 24 hours after its repair at 1 hour.
        Assert.Equal(2, IncidentEngine.Tick(f, T0.AddHours(26)));
        Assert.Equal(T0.AddHours(25), quiet.ResolvedAt);
        // A disk-full signal for another drive maps to the same other:디스크 꽉 참 type, so it reopens
        // the closed incident, which counts against its repair.
        Assert.True(IncidentEngine.Ingest(f, new Signal(T0.AddDays(2), "알림", "디스크 꽉 참 (D:)", "디스크 꽉 참 (D:)", "", "경고")).Reopened);

        var stats = IncidentEngine.Learn(f, T0.AddDays(8));
        var worked = Assert.Single(stats, s => s.TypeId == "firewall-off");
        var failed = Assert.Single(stats, s => s.TypeId == "other:디스크 꽉 참");
        Assert.Equal((1, 0, 1), (worked.Worked, worked.Failed, worked.N));
        // One success out of one scores 2/3, not 1, so a single result does not give full
        // confidence.
        Assert.Equal(2.0 / 3, worked.Score, 6);
        Assert.Equal((0, 1), (failed.Worked, failed.Failed));
        Assert.Equal(Outcome.Failed, IncidentEngine.OutcomeOf(noisy, noisy.Actions[0], T0.AddDays(8)));
    }

    [Fact]
    public void A_check_still_failing_after_a_repair_keeps_the_incident_open_and_the_repair_failed()
    {
        var f = new IncidentFile();
        var inc = IncidentEngine.Ingest(f, Check(T0, "꺼짐")).Incident!;
        IncidentEngine.RecordAction(f, IncidentEngine.MethodOf(FixKey.FirewallOn), "성공", "자동", T0.AddHours(1), FixKey.FirewallOn);
        // The same failing value an hour after the repair keeps the incident Persisting.
        Assert.True(IncidentEngine.Ingest(f, Check(T0.AddHours(2), "꺼짐")).Persisting);

        // Tick closes nothing here because the check failed again after the repair.
        Assert.Equal(0, IncidentEngine.Tick(f, T0.AddHours(26)));
        Assert.True(inc.IsOpen);
        Assert.Equal(Outcome.Failed, IncidentEngine.OutcomeOf(inc, inc.Actions[0], T0.AddDays(8)));
    }
}
