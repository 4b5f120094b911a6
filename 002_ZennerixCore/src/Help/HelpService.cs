using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Zennerix.Core.Help;

/// <summary>
/// Handbücher der lokalen Hilfe: ein Handbuch gliedert sich in Kapitel,
/// jedes Kapitel listet die Ids seiner Hilfe-Topics.
/// </summary>
public sealed record ManualChapter(string Title, string[] TopicIds);

public sealed record ManualBook(
    string Id,
    string Title,
    string Reader,
    string Lead,
    bool Public,
    ManualChapter[] Chapters)
{
    /// <summary>
    /// Topic ids in chapter order, recomputed per enumeration; ids listed in several chapters
    /// repeat.
    /// </summary>
    public IEnumerable<string> TopicIds =>
        Chapters.SelectMany(c => c.TopicIds);
}
