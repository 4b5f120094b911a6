using Zennerix.Core.Help;

namespace Zennerix.Tests;

public class HelpTests
{
    [Fact]
    public void Program_help_shows_user_and_admin_topics_and_maps_screens_to_topics()
    {
        var pc = Manual.For(HelpFor.Operator).ToList();
        Assert.Contains(pc, t => t.Id == "pc-connect");
        Assert.Contains(pc, t => t.Id == "trouble");
        Assert.DoesNotContain(pc, t => t.For == HelpFor.Supplier);
        Assert.Contains(Manual.For(HelpFor.Supplier), t => t.Id == "sup-license");

        Assert.Equal("pc-free", Manual.PcTopicFor("무료판 갱신"));
        Assert.Equal("trouble", Manual.PcTopicFor("없는 화면"));
        Assert.NotNull(Manual.Get(Manual.PcTopicFor("서버·클라우드 연결")));
        Assert.Null(Manual.Get("PC-CONNECT"));
    }
}
