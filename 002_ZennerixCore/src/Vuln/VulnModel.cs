using System.Text.Json.Serialization;

namespace Zennerix.Core.Vuln;

/// <summary>소프트웨어 인벤토리 항목.</summary>
public sealed record SoftwareItem(string Name, string Version, string Publisher);

/// <summary>누락 윈도우 업데이트.</summary>
public sealed record MissingUpdate(string Title, List<string> Kbs, string Severity, bool Security, double SizeMB);

/// <summary>CISA KEV 카탈로그 항목.</summary>
public sealed record KevEntry(
    [property: JsonPropertyName("cveID")] string CveId,
    [property: JsonPropertyName("vendorProject")] string Vendor,
    [property: JsonPropertyName("product")] string Product,
    [property: JsonPropertyName("vulnerabilityName")] string Name,
    [property: JsonPropertyName("dateAdded")] string DateAdded,
    [property: JsonPropertyName("shortDescription")] string Description,
    [property: JsonPropertyName("requiredAction")] string RequiredAction,
    [property: JsonPropertyName("dueDate")] string DueDate,
    [property: JsonPropertyName("knownRansomwareCampaignUse")] string Ransomware);

/// <summary>CISA KEV 카탈로그(JSON 최상위).</summary>
public sealed record KevCatalog(
    [property: JsonPropertyName("catalogVersion")] string Version,
    [property: JsonPropertyName("dateReleased")] string Released,
    [property: JsonPropertyName("vulnerabilities")] List<KevEntry> Items);
