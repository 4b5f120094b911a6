// Build step of DravoRia (DravoRia.csproj runs it): makes the picture manual pack that the program
// embeds as DravoRia.manual.zip, from the core's own manual — the books pc, cloud and onprem through
// ManualRender.Html, features.html from Manual.Features, and index.html linking them.
// The pictures are not in this repository: each img/<picture id>.webp is a blank placeholder.
using System.IO.Compression;
using System.Net;
using System.Text;
using Zennerix.Core.Help;

string zipPath = args[0], version = args[1];
string E(string s) => WebUtility.HtmlEncode(s);
string Page(string title, string body) =>
    $"<!DOCTYPE html><html lang=ko><head><meta charset=utf-8><meta name=viewport content=\"width=device-width,initial-scale=1\"><title>{E(title)}</title><style>{ManualRender.Css}</style></head><body><div class=wrap><h1>{E(title)}</h1><p class=sub>Zennerix {E(version)}</p>{body}</div></body></html>";

var books = new[] { "pc", "cloud", "onprem" }.Select(id => Manual.Book(id)!).ToList();
var pages = books.ToDictionary(b => b.Id + ".html",
    b => ManualRender.Html(b.TopicIds.Distinct().Select(Manual.Get).OfType<HelpTopic>(), b.Title, version));

// 1×1 white lossless WebP — the blank placeholder for each picture.
var blank = Convert.FromBase64String("UklGRh4AAABXRUJQVlA4TBEAAAAvAAAAAAfQ//73v/+BiOh/AAA=");
var figures = Manual.Features.SelectMany(g => g.Items).Select(i => i.Figure)
    .OfType<string>().Where(f => ManualPack.SafeName($"img/{f}.webp")).ToHashSet();
var features = new StringBuilder();
foreach (var g in Manual.Features)
{
    features.Append($"<h2>{E(g.Program)}</h2><p class=lead>{E(g.Lead)}</p>");
    foreach (var i in g.Items)
        features.Append($"<div class=card><h3>{E(i.Name)}</h3><p>{ManualRender.Inline(i.What)}</p><p><span class=where>하는 곳</span> {E(i.Where)}</p>")
            .Append(i.Figure is { } f && figures.Contains(f) ? $"<img src=\"img/{E(f)}.webp\" alt=\"{E(i.Name)}\" style=\"max-width:100%\">" : "")
            .Append("</div>");
}
pages["features.html"] = Page("기능 설명 (그림)", features.ToString());
pages["index.html"] = Page("Zennerix 설명서", "<div class=toc>"
    + string.Concat(books.Select(b => $"<div><a href=\"{b.Id}.html\">{E(b.Title)}</a> <span class=sub>— {E(b.Reader)}</span></div>"))
    + "<div><a href=\"features.html\">기능 설명 (그림)</a></div></div>");

File.Delete(zipPath);
using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
foreach (var (name, html) in pages)
    using (var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(true)))
        w.Write(html);
foreach (var f in figures)
    using (var s = zip.CreateEntry($"img/{f}.webp").Open())
        s.Write(blank, 0, blank.Length);
