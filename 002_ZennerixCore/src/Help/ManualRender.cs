namespace Zennerix.Core.Help;

using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>설명서 화면·인쇄·텍스트를 본문 하나로 만든다.</summary>
/// <remarks>
/// 본문의 <c>**굵게**</c>, <c>`코드`</c>, 줄 앞의 <c>[하는 곳]</c> 표기를 HTML과 Markdown으로 옮긴다.
/// </remarks>
public static partial class ManualRender
{
    /// <summary>
    /// For print, these rules drop the page background and card borders and start each topic
    /// heading on a new page.
    /// </summary>
    public const string Css = "body{font-family:'Malgun Gothic','Apple SD Gothic Neo',sans-serif;margin:0;color:#1b2a3a;background:#f4f7fa;line-height:1.65}.wrap{max-width:920px;margin:0 auto;padding:28px 24px 60px}h1{font-size:26px;margin:0 0 4px}h2{font-size:21px;margin:34px 0 6px;padding-top:12px;border-top:2px solid #dbe3ec}h3{font-size:16px;margin:20px 0 6px;color:#14456c}.lead{color:#4a5a6a;margin:4px 0 10px}.sub{color:#6b7b8b;font-size:13px}ol,ul{margin:6px 0 6px 4px;padding-left:22px}li{margin:5px 0}code{background:#e9eef4;border-radius:4px;padding:1px 5px;font-family:Consolas,'D2Coding',monospace;font-size:13px}.where{display:inline-block;background:#14456c;color:#fff;border-radius:6px;padding:0 7px;font-size:12px;font-weight:600;margin-right:2px}.note{background:#fff6e0;border-left:4px solid #e0a020;padding:8px 12px;border-radius:4px;font-size:14px}.card{background:#fff;border:1px solid #dbe3ec;border-radius:12px;padding:6px 22px 16px;margin:16px 0}.toc{background:#fff;border:1px solid #dbe3ec;border-radius:12px;padding:14px 22px}.toc b{display:block;margin-top:8px;color:#14456c}.toc a{color:#1a5fb4;text-decoration:none}@media print{body{background:#fff}.card,.toc{border:0}.noprint{display:none}h2{page-break-before:always}}";

    [GeneratedRegex("\\*\\*(.+?)\\*\\*")]
    private static partial Regex Bold();

    [GeneratedRegex("`(.+?)`")]
    private static partial Regex Code();

    /// <summary>
    /// Matches 1 to 20 characters between brackets, only at the very start of the text.
    /// </summary>
    [GeneratedRegex("^\\[([^\\]]{1,20})\\]\\s*")]
    private static partial Regex Where();

    public static string Inline(string s)
    {
        // Encoding runs first so that only the tags added below are markup. Brackets, backticks
        // and asterisks survive encoding, so the patterns still match.
        string html = WebUtility.HtmlEncode(s);
        html = Code().Replace(html, m => "<code>" + m.Groups[1].Value + "</code>");
        html = Bold().Replace(html, m => "<b>" + m.Groups[1].Value + "</b>");
        // The pattern is anchored, so a bracket becomes a location label only when it is the first
        // character of the step.
        html = Where().Replace(html, m => "<span class=where>" + m.Groups[1].Value + "</span> ");
        return html;
    }

    private static string Section(HelpSection s)
    {
        var sb = new StringBuilder("<h3>" + WebUtility.HtmlEncode(s.Title) + "</h3>");
        sb.Append(s.Numbered ? "<ol>" : "<ul>");
        foreach (string step in s.Steps)
            sb.Append("<li>").Append(Inline(step)).Append("</li>");
        sb.Append(s.Numbered ? "</ol>" : "</ul>");
        if (s.Note != null)
            sb.Append("<p class=note>").Append(Inline(s.Note)).Append("</p>");
        return sb.ToString();
    }

    public static string TopicBody(HelpTopic t)
    {
        var sb = new StringBuilder("<p class=lead>" + WebUtility.HtmlEncode(t.Summary) + "</p>");
        foreach (HelpSection section in t.Sections)
            sb.Append(Section(section));
        return sb.ToString();
    }

    public static string Html(IEnumerable<HelpTopic> topics, string title, string version, string onlyId = null)
    {
        // A null onlyId keeps every topic. An unknown id gives a page with only the header.
        List<HelpTopic> list = topics.Where(t => onlyId == null || t.Id == onlyId).ToList();
        var sb = new StringBuilder("<!DOCTYPE html><html lang=ko><head><meta charset=utf-8><meta name=viewport content=\"width=device-width,initial-scale=1\">");
        sb.Append($"<title>{WebUtility.HtmlEncode(title)}</title><style>{Css}</style></head><body><div class=wrap>");
        sb.Append($"<h1>{WebUtility.HtmlEncode(title)}</h1><p class=sub>Zennerix {WebUtility.HtmlEncode(version)} · {WebUtility.HtmlEncode("LORMEVAN Labs")} · 화면의 버튼 이름을 <b>굵게</b>, 하는 곳을 <span class=where>PC</span> 처럼 표시했습니다.</p>");
        // The contents box is drawn only when more than one topic remains.
        if (list.Count > 1)
        {
            sb.Append("<div class=toc>");
            // Groups follow the order in which each one first appears. Topics keep their input
            // order inside a group.
            foreach (IGrouping<string, HelpTopic> group in list.GroupBy(t => t.Group))
            {
                sb.Append($"<b>{WebUtility.HtmlEncode(group.Key)}</b>");
                foreach (HelpTopic topic in group)
                    sb.Append($"<div><a href=\"#{topic.Id}\">{WebUtility.HtmlEncode(topic.Title)}</a> <span class=sub>— {WebUtility.HtmlEncode(topic.Summary)}</span></div>");
            }
            sb.Append("</div>");
        }
        foreach (HelpTopic topic in list)
            sb.Append($"<h2 id=\"{topic.Id}\">{WebUtility.HtmlEncode(topic.Title)}</h2><div class=card>{TopicBody(topic)}</div>");
        return sb.Append("</div></body></html>").ToString();
    }

    public static string Markdown(IEnumerable<HelpTopic> topics)
    {
        var sb = new StringBuilder();
        foreach (IGrouping<string, HelpTopic> group in topics.GroupBy(t => t.Group))
        {
            sb.Append($"# {group.Key}\n\n");
            foreach (HelpTopic topic in group)
            {
                sb.Append($"## {topic.Title}\n\n_{topic.Summary}_\n\n");
                foreach (HelpSection section in topic.Sections)
                {
                    sb.Append($"### {section.Title}\n\n");
                    // Numbering restarts at 1 in each section.
                    int number = 0;
                    foreach (string step in section.Steps)
                    {
                        // Markdown has no badge, so the location label becomes bold bracketed
                        // text.
                        string text = Where().Replace(step, m => "**[" + m.Groups[1].Value + "]** ");
                        sb.Append(section.Numbered ? $"{++number}. {text}\n" : "- " + text + "\n");
                    }
                    sb.Append('\n');
                    // The note follows the blank line after the list, so it renders as a separate
                    // quote.
                    if (section.Note != null)
                        sb.Append($"> ⚠ {section.Note}\n\n");
                }
            }
        }
        return sb.ToString();
    }
}
