using Zennerix.Core.Monitoring;
namespace Zennerix.Core.Expansion;
public sealed record PreventiveFinding(string Code,string Severity,string Evidence,string Recommendation);
public static class DiskEarlyWarning
{
 public static IReadOnlyList<PreventiveFinding> Evaluate(IEnumerable<DailyMetric> metrics)
 {
  var r=new List<PreventiveFinding>();
  foreach(var g in metrics.Where(m=>m.Key.StartsWith("disk.",StringComparison.Ordinal) && double.IsFinite(m.Value)).GroupBy(m=>m.Key,StringComparer.Ordinal))
  {
   // Days sort as strings, so the first and last readings are the earliest and latest only when
   // Day sorts chronologically, as yyyy-MM-dd does.
   var s=g.OrderBy(m=>m.Day,StringComparer.Ordinal).ToArray();
   if(s.Length==0)continue; var last=s[^1];
   if(g.Key.EndsWith(".wear",StringComparison.Ordinal)&&last.Value>=85&&last.Value<=100)r.Add(new("DISK_WEAR_HIGH",last.Value>=95?"긴급":"경고",$"{g.Key}: {last.Value:0.#}%","백업 상태를 확인하고 제조사 진단 및 교체를 검토하세요."));
   if(g.Key.EndsWith(".temp",StringComparison.Ordinal)&&last.Value>=60&&last.Value<=150)r.Add(new("DISK_TEMP_HIGH","경고",$"{g.Key}: {last.Value:0.#}°C","냉각·통풍 상태를 확인하고 재측정하세요."));
   if(g.Key.EndsWith(".read_err",StringComparison.Ordinal)&&last.Value>0&&last.Value<=1e12)r.Add(new("DISK_READ_ERRORS","경고",$"{g.Key}: {last.Value:0}","즉시 백업을 확인하고 제조사 진단을 수행하세요."));
   // Compares the latest reading with the earliest only, so 3 → 7 is flagged even if a middle
   // reading was 10.
   if(s.Length>=2&&g.Key.EndsWith(".read_err",StringComparison.Ordinal)&&last.Value>s[0].Value&&s[0].Value>=0)r.Add(new("DISK_ERRORS_INCREASING","경고",$"{g.Key}: {s[0].Value:0} → {last.Value:0}","읽기 오류 증가 추세를 확인하고 백업을 우선하세요."));
  }
  return r;
 }
}
public sealed record SecurityPosture(bool? AntivirusEnabled,bool? FirewallEnabled,bool? EncryptionEnabled,bool? UpdatePending,bool? RebootPending,DateTimeOffset ObservedAt);
public static class SecurityPostureReview
{
 public static IReadOnlyList<PreventiveFinding> Evaluate(SecurityPosture p)
 {
  var r=new List<PreventiveFinding>();
  // A null state means unknown and never yields a finding; only an explicit false or true does.
  if(p.AntivirusEnabled==false)r.Add(new("ANTIVIRUS_OFF","경고","백신 보호 비활성","다른 보안 제품과 조직 정책을 확인하세요."));
  if(p.FirewallEnabled==false)r.Add(new("FIREWALL_OFF","경고","방화벽 비활성","조직 정책과 방화벽 상태를 확인하세요."));
  if(p.EncryptionEnabled==false)r.Add(new("ENCRYPTION_OFF","주의","드라이브 암호화 비활성","장치의 암호화 정책을 검토하세요."));
  if(p.UpdatePending==true)r.Add(new("UPDATE_PENDING","주의","업데이트 대기","업데이트 승인 및 적용 일정을 검토하세요."));
  if(p.RebootPending==true)r.Add(new("REBOOT_PENDING","정보","재시작 대기","업무 영향이 적은 시간에 재시작을 계획하세요."));
  return r;
 }
}
public sealed record DeviceChange(DateTimeOffset Time,string Kind,string Description);
public sealed record DeviceIncident(DateTimeOffset Time,string Kind);
public sealed record ChangeCorrelation(DeviceChange Change,int IncidentsAfter,string Note);
public static class ChangeImpactReview
{
 public static IReadOnlyList<ChangeCorrelation> Correlate(IEnumerable<DeviceChange> changes,IEnumerable<DeviceIncident> incidents,TimeSpan window)
 {
  if(window<=TimeSpan.Zero||window>TimeSpan.FromDays(30))throw new ArgumentOutOfRangeException(nameof(window));
  var all=incidents.ToArray();
  // Both window ends are inclusive, and one incident counts toward every change whose window
  // covers it, so counts can overlap.
  return changes.OrderByDescending(x=>x.Time).Select(c=>new ChangeCorrelation(c,all.Count(i=>i.Time>=c.Time&&i.Time<=c.Time.Add(window)),"시간적 연관만 확인됨. 변경이 장애 원인이라는 증거는 아님")).ToArray();
 }
}
