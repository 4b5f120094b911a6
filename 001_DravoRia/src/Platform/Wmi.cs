using System.Management;

namespace DravoRia.Platform;

/// <summary>
/// WMI 질의를 한 번에 읽어 속성 값 사전으로 돌려준다 — 객체는 여기서 모두 해제한다.
/// 실패(WMI 서비스 없음·권한·지원하지 않는 런타임)는 예외 그대로 올린다: 부르는 쪽이 그 값을 "모름"으로 둔다.
/// </summary>
internal static class Wmi
{
    public static List<Dictionary<string, object?>> Rows(string scope, string wql)
    {
        var rows = new List<Dictionary<string, object?>>();
        using var searcher = new ManagementObjectSearcher(scope, wql);
        using var found = searcher.Get();
        foreach (ManagementObject o in found)
            using (o)
            {
                var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                foreach (var p in o.Properties) row[p.Name] = p.Value;
                rows.Add(row);
            }
        return rows;
    }

    /// <summary>root\cimv2.</summary>
    public static List<Dictionary<string, object?>> Rows(string wql) => Rows(@"root\cimv2", wql);

    /// <summary>CIM 날짜(yyyyMMddHHmmss.ffffff+zzz) → 지역 시각. 형식이 아니면 null.</summary>
    public static DateTime? Date(object? v)
    {
        if (v is not string s || s.Length < 14) return null;
        try { return ManagementDateTimeConverter.ToDateTime(s); }
        catch (ArgumentOutOfRangeException) { return null; }
    }
}
