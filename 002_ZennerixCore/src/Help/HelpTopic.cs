namespace Zennerix.Core.Help;

/// <summary>설명서 항목 안의 한 절(단계 목록과 선택적 주의 문장).</summary>
public sealed record HelpSection(string Title, string[] Steps, string Note = null, bool Numbered = true);

/// <summary>설명서의 한 항목.</summary>
public sealed record HelpTopic(string Id, string Group, string Title, string Summary, HelpFor For, HelpSection[] Sections);
