/*
 * Checks the manual topics shown to operators and to suppliers, and the mapping from a screen
 * title to a help topic. It also checks the manual features job of the executable, which writes an
 * HTML page and prints its path and picture count.
 */
using System.Net;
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

        // An unknown screen falls back to the trouble topic.
        Assert.Equal("pc-free", Manual.PcTopicFor("무료판 갱신"));
        Assert.Equal("trouble", Manual.PcTopicFor("없는 화면"));
        Assert.NotNull(Manual.Get(Manual.PcTopicFor("서버·클라우드 연결")));
        // Topic ids are matched exactly, so an upper-case id finds nothing.
        Assert.Null(Manual.Get("PC-CONNECT"));
    }

    /// <summary>manual features: the exe unpacks the pack the build embedded and names the page and
    /// its picture count; the page holds the features' own text and pictures.</summary>
    [Fact]
    public void Manual_unpacks_the_embedded_pack_and_names_the_features_page()
    {
        // Runs the built executable through the helper in JobsLicenceTests and returns its exit
        // code and output lines.
        var (code, lines) = JobsLicenceTests.Exe("manual features");

        Assert.Equal(0, code);
        Assert.StartsWith("설명서: ", lines[0]);
        // The first line ends with the page path, and decoding HTML entities lets the test search
        // for the plain names.
        var html = WebUtility.HtmlDecode(File.ReadAllText(lines[0].Substring("설명서: ".Length)));
        var first = Manual.Features[0].Items[0];
        Assert.Contains(first.Name, html);
        Assert.Contains($"img/{first.Figure}.webp", html);
        // The printed count must equal the number of feature items across all groups that have a
        // figure.
        Assert.StartsWith($"그림: {Manual.Features.SelectMany(g => g.Items).Count(i => i.Figure is not null)}개", lines[1]);
    }
}
