using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Zennerix.Core.Inventory;

/// <summary>
/// 원클릭 설치 앱 카탈로그 (WPF 이식). 설치는 `winget install --id X --exact`
/// 표준 명령만(임의 명령 실행이 아닌 증명된 공개 매니페스트 ID) — winget 자체가 공개 저장소·해시 검증.
/// 목록은 이 번들 기본값 + 사용자 추가 파일.
/// </summary>
public sealed record CatalogApp(string Id, string Name, string Category, string Note = "");

public static class AppCatalog
{
    // 버전 형식 — 공백/명령주입 문자 차단
    private static readonly Regex Version =
        new(@"^[0-9A-Za-z][0-9A-Za-z.\-_+]{0,39}$", RegexOptions.CultureInvariant);

    public static readonly IReadOnlyList<CatalogApp> Default = new[]
    {
        new CatalogApp("7zip.7zip", "7-Zip", "압축"),
        new CatalogApp("Google.Chrome", "Google Chrome", "브라우저"),
        new CatalogApp("Mozilla.Firefox", "Mozilla Firefox", "브라우저"),
        new CatalogApp("Adobe.Acrobat.Reader.64-bit", "Adobe Acrobat Reader (64비트)", "문서"),
        new CatalogApp("Notepad++.Notepad++", "Notepad++", "문서"),
        new CatalogApp("VideoLAN.VLC", "VLC 미디어 플레이어", "미디어"),
        new CatalogApp("Zoom.Zoom", "Zoom", "회의"),
        new CatalogApp("Microsoft.PowerToys", "Microsoft PowerToys", "도구"),
        new CatalogApp("Microsoft.VCRedist.2015+.x64", "Visual C++ 재배포 패키지 2015-2022 (x64)", "실행 환경",
            "프로그램 실행 오류(DLL 없음) 때"),
    };

    public static bool ValidId(string? id) => id is not null && WingetUpgrade.ValidId(id);

    /// <summary>winget --version 사전검증용 — 임의 문자열이 인자로 새는 것 차단.</summary>
    public static bool ValidVersion(string? v) => v is not null && Version.IsMatch(v);

    /// <summary>기본값 + 사용자 추가 합본. 손상·없음은 기본값만.</summary>
    public static List<CatalogApp> Load(string customFile)
    {
        var list = Default.ToList();
        try
        {
            // Any read or parse failure happens before the loop, so the catch below always returns
            // the defaults alone.
            if (File.Exists(customFile))
                foreach (var a in JsonSerializer.Deserialize<List<CatalogApp>>(File.ReadAllText(customFile)) ?? [])
                    if (ValidId(a.Id) && list.All(x => !x.Id.Equals(a.Id, StringComparison.OrdinalIgnoreCase)))
                        list.Add(a with
                        {
                            Name = a.Name is { Length: > 0 } ? a.Name[..Math.Min(80, a.Name.Length)] : a.Id,
                            Category = a.Category is { Length: > 0 } ? a.Category : "추가"
                        });
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
        }

        return list;
    }

    /// <summary>추가. null=성공, 아니면 사용자 안내. "ID,이름" 붙여넣기는 호출부에서 쪼갠다.</summary>
    public static string? AddCustom(string customFile, string id, string name)
    {
        if (!ValidId(id)) return "ID 형식이 올바르지 않습니다 (예: 7zip.7zip — 영문·숫자·.-_+ 만)";
        List<CatalogApp> list;
        try
        {
            // Only JsonException is caught. An unparsable file counts as empty, so the save below
            // replaces its contents with the new entry alone.
            list = File.Exists(customFile)
                ? JsonSerializer.Deserialize<List<CatalogApp>>(File.ReadAllText(customFile)) ?? []
                : [];
        }
        catch (JsonException)
        {
            list = [];
        }

        // Duplicates are checked against both the custom file and the built-in list, ignoring
        // case.
        if (list.Concat(Default).Any(x => x.Id.Equals(id, StringComparison.OrdinalIgnoreCase)))
            return "이미 목록에 있습니다";
        list.Add(new CatalogApp(id, name.Trim().Length > 0 ? name.Trim() : id, "추가"));
        // The full path is resolved first because a bare file name has an empty directory name.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(customFile))!);
        File.WriteAllText(customFile, JsonSerializer.Serialize(list,
            new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
        return null;
    }

    /// <summary>설치됨 확인(export/list 대조) — winget 버전 차이에 덜 흔들리게 ID 포함 검사만(보수).</summary>
    public static bool Contains(IEnumerable<CatalogApp> list, string id)
        => list.Any(a => a.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
}
