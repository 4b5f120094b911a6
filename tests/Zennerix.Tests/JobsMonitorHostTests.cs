using System.Net;
using System.Net.Sockets;
using DravoRia;
using DravoRia.Platform;
using Zennerix.Core.Readiness;
using Zennerix.Core.Safety;

namespace Zennerix.Tests;

/// <summary>health·readiness·inventory 가 이 호스트(Mono: 이벤트 로그·WMI·서비스 관리자 없음)에서도
/// 끝까지 보고서를 낸다 — 읽지 못한 값은 '모름'으로 남는다. 데이터 폴더는 시험마다 새 임시 폴더.</summary>
public sealed class JobsMonitorHostTests : IDisposable
{
    private sealed class FixedClock(DateTime now) : IClock { public DateTime Now => now; }

    private readonly string _root = Path.Combine(Path.GetTempPath(), "zx-jobs9b-" + Guid.NewGuid().ToString("N"));
    private readonly AgentPaths _paths;
    private readonly List<string> _out = [];
    private static readonly DateTime Now = new(2026, 5, 4, 10, 0, 0);

    public JobsMonitorHostTests() { _paths = new AgentPaths(_root); _paths.Ensure(); }
    public void Dispose() { try { Directory.Delete(_root, true); } catch (IOException) { } }

    /// <summary>readiness: BitLocker·서비스 상태를 못 읽으면 디스크 암호화는 '확인 필요', 감시는 '멈춤'으로 보고서가 나온다.</summary>
    [Fact]
    public void Readiness_report_leaves_unreadable_encryption_unknown()
    {
        var (items, file) = ReadinessCenter.Report(_paths, Now);

        Assert.True(File.Exists(file));
        Assert.Equal(ReadyLevel.확인필요, items.Single(i => i.Id == "disk-enc").Level);
        Assert.Contains(items, i => i.Evidence.Contains("Zennerix 감시 멈춤"));
    }

    /// <summary>inventory: WMI 읽기마다 실패를 적고 넘어가, 이름만 있는 보고서와 CSV 가 나온다.</summary>
    [Fact]
    public void Inventory_report_notes_each_unanswered_wmi_read_and_is_written()
    {
        var html = new AssetCenter(_paths, new FixedClock(Now), false, _out.Add).InventoryReport();

        Assert.True(File.Exists(html));
        Assert.StartsWith(Environment.MachineName + " · ", _out[0]);
        Assert.Contains("  ※ 제조사·모델: 읽지 못함 (NotImplementedException)", _out);
        Assert.Contains("  ※ 디스크: 읽지 못함 (NotImplementedException)", _out);
        Assert.StartsWith("프로그램 목록(엑셀용): ", _out[^1]);
    }

    /// <summary>health: 인터넷 확인은 appsettings.json(실행 파일 옆)의 주소 목록을 따른다 — 여기서는 127.0.0.1 에서
    /// 듣는 곳. 이 호스트에서 못 읽는 이벤트 기록·서비스 상태는 0건이 아니라 '읽지 못함'이다.</summary>
    [Fact]
    public void Health_probes_the_configured_address_and_says_what_it_could_not_read()
    {
        var file = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        var shipped = File.ReadAllText(file);
        Assert.Contains("\"1.1.1.1, 8.8.8.8\"", shipped);
        var listener = new TcpListener(IPAddress.Loopback, 443);
        listener.Start();
        File.WriteAllText(file, shipped.Replace("\"1.1.1.1, 8.8.8.8\"", "\"127.0.0.1\""));
        try { Commands.HealthSummary(new FixedClock(Now), 7, _out.Add); }
        finally { File.WriteAllText(file, shipped); }
        bool reached = listener.Pending();
        listener.Stop();

        Assert.Contains("  프로그램 충돌·멈춤·하드웨어 오류·비정상 종료·업데이트 실패: 읽지 못함 (이벤트 기록)", _out);
        Assert.Contains("  지금 멈춰 있는 핵심 서비스: 읽지 못함", _out);
        var net = Assert.Single(_out, l => l.StartsWith("  연결: "));
        if (net != "  연결: 네트워크 연결 없음")          // 기본 경로가 있을 때만 인터넷을 확인한다
        {
            Assert.EndsWith("인터넷 정상", net);
            Assert.True(reached);
        }
    }
}
