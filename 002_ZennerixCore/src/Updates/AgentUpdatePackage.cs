using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Zennerix.Core.Updates;

/// <summary>업데이트 배포 파일(.zip). 최상위에 파일들 + zennerix-update.json(목록)만 둔다.
/// DravoRia.exe가 반드시 있어야 하고, appsettings.json은 넣지 않는다(고객 설정 보호).</summary>
public static class AgentUpdatePackage
{
    /// <summary>Zip 최상위에 들어가는 목록 파일 이름.</summary>
    public const string ManifestName = "zennerix-update.json";

    public const string MainExe = "DravoRia.exe";
    public const int MaxFiles = 20;
    public const long MaxTotalBytes = 1024L * 1024 * 1024;

    /// <summary>배포 파일에 절대 들어가면 안 되는 것. appsettings.json은 고객이 고친 설정을 덮어쓰게 됨.
    /// zennerix-update.json은 목록 자체라 일반 파일로 넣을 수 없음.</summary>
    static readonly string[] Forbidden = ["appsettings.json", ManifestName];

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading. Build and Extract
    /// must use the same options.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>파일 1개가 곧 Zip 엔트리 이름·풀파일 이름이므로 경로 요소 1개짜리 좁은 규칙.</summary>
    public static bool SafeName(string n) =>
        Regex.IsMatch(n, @"\A[A-Za-z0-9_][A-Za-z0-9_.-]{0,99}\z") && !n.EndsWith('.')
        && !n.Contains("..", StringComparison.Ordinal)
        && !Regex.IsMatch(n.Split('.')[0], @"\A(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Three parts of up to five digits with no leading zeros, so "1.02.0" is rejected. Extract
    /// compares versions as plain strings, so only this canonical form can match.
    /// </summary>
    public static bool ValidVersion(string v) => Regex.IsMatch(v ?? "", @"\A(0|[1-9][0-9]{0,4})\.(0|[1-9][0-9]{0,4})\.(0|[1-9][0-9]{0,4})\z");

    /// <summary>zennerix-update.json 내용 — 제품·버전·파일 목록.</summary>
    public sealed record PkgManifest(string Product, string Version, List<PkgFile> Files);

    public sealed record PkgFile(string Path, long Size, string Sha256);

    /// <summary>
    /// Lets flow analysis treat code after Fail as unreachable, so values such as pf are known to
    /// be set afterwards.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.DoesNotReturn]
    static void Fail(string why) => throw new InvalidDataException(why);

    /// <summary>폴더(DravoRia.exe + 지원 파일)를 배포 파일(.zip)로 묶는다 — 이름순 정렬.</summary>
    public static byte[] Build(string payloadDir, string version)
    {
        if (!ValidVersion(version)) Fail("버전 형식은 0.0.0");
        // Ordinal sorting makes the manifest and the zip entry order the same on every run.
        var files = Directory.GetFiles(payloadDir).Select(p => new FileInfo(p)).OrderBy(f => f.Name, StringComparer.Ordinal).ToList();
        if (Directory.GetDirectories(payloadDir).Length != 0) Fail("하위 폴더는 넣을 수 없음 (맨 위 파일만)");
        if (files.Count == 0 || files.Count > MaxFiles) Fail($"파일 수 1~{MaxFiles}개");
        foreach (var f in files)
        {
            if (!SafeName(f.Name)) Fail("허용되지 않는 파일 이름: " + f.Name);
            // The check ignores case to match Windows file-name rules.
            if (Forbidden.Contains(f.Name, StringComparer.OrdinalIgnoreCase)) Fail(f.Name + " 은(는) 넣을 수 없음 (고객 설정 보호)");
        }
        if (!files.Any(f => f.Name.Equals(MainExe, StringComparison.OrdinalIgnoreCase))) Fail("DravoRia.exe 가 없음");

        var manifest = new PkgManifest("Zennerix", version,
            files.Select(f => { using var fs = f.OpenRead(); return new PkgFile(f.Name, f.Length, Convert.ToHexString(SHA256.HashData(fs))); }).ToList());
        using var ms = new MemoryStream();
        // leaveOpen keeps ms usable. The archive is finished only when disposed, so ToArray must
        // come after this block.
        using (var zip = new System.IO.Compression.ZipArchive(ms, System.IO.Compression.ZipArchiveMode.Create, true))
        {
            using (var stream = zip.CreateEntry(ManifestName, System.IO.Compression.CompressionLevel.Optimal).Open())
                stream.Write(JsonSerializer.SerializeToUtf8Bytes(manifest, Json));
            foreach (var f in files)
                System.IO.Compression.ZipFileExtensions.CreateEntryFromFile(zip, f.FullName, f.Name, System.IO.Compression.CompressionLevel.Optimal);
        }
        return ms.ToArray();
    }

    /// <summary>Zip → destDir(비어 있어야 함). 목록·제품·버전·이름·크기·SHA-256을 검증하며 푼다.</summary>
    public static PkgManifest Extract(string zipFile, string destDir, string expectedVersion)
    {
        if (!ValidVersion(expectedVersion)) Fail("버전 형식 오류");
        // With an empty folder, the CreateNew writes below never meet an existing file, and no old
        // files mix with the new ones.
        if (Directory.Exists(destDir) && Directory.EnumerateFileSystemEntries(destDir).Any()) Fail("풀 폴더가 비어 있지 않음");
        Directory.CreateDirectory(destDir);
        using var zip = System.IO.Compression.ZipFile.OpenRead(zipFile);
        // The archive must hold the manifest plus between 1 and MaxFiles files.
        if (zip.Entries.Count < 2 || zip.Entries.Count > MaxFiles + 1) Fail("배포 파일 구성 오류 (파일 수)");
        var me = zip.GetEntry(ManifestName) ?? throw new InvalidDataException("목록(zennerix-update.json)이 없음");
        if (me.Length > 256 * 1024) Fail("목록이 너무 큼");
        PkgManifest manifest;
        using (var s = me.Open())
        {
            try { manifest = JsonSerializer.Deserialize<PkgManifest>(s, Json) ?? throw new InvalidDataException("목록 형식 오류"); }
            catch (JsonException) { throw new InvalidDataException("목록 형식 오류"); }
        }
        if (manifest.Product != "Zennerix") Fail("다른 제품의 배포 파일");
        if (manifest.Version != expectedVersion) Fail("배포 파일 버전 " + manifest.Version + " ≠ 공지 버전 " + expectedVersion);
        if (manifest.Files == null) Fail("목록 파일 수 오류");
        if (manifest.Files.Count == 0 || manifest.Files.Count > MaxFiles) Fail("목록 파일 수 오류");

        // 목록의 Files만 기준으로 삼는다.
        var want = new Dictionary<string, PkgFile>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        foreach (var f in manifest.Files)
        {
            // TryAdd rejects duplicate paths, ignoring case. The hash must be 64 uppercase hex
            // characters, as Build writes it.
            if (f == null || !SafeName(f.Path) || Forbidden.Contains(f.Path, StringComparer.OrdinalIgnoreCase)
                || f.Size < 0 || !Regex.IsMatch(f.Sha256 ?? "", @"\A[0-9A-F]{64}\z") || !want.TryAdd(f.Path, f))
                Fail("목록 항목 오류: " + (f?.Path));
            total += f.Size;
            // The running total stops at the first file that takes the sum past 1 GiB.
            if (total > MaxTotalBytes) Fail("배포 파일이 너무 큼");
        }
        if (!want.ContainsKey(MainExe)) Fail("DravoRia.exe 가 목록에 없음");

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in zip.Entries)
        {
            if (e.FullName == ManifestName) continue;
            // seen.Add rejects a second entry with the same name. Names with folder parts are
            // never in want, so they fail here.
            if (!want.TryGetValue(e.FullName, out var pf) || !seen.Add(e.FullName)) Fail("목록에 없는 파일: " + e.FullName);
            if (e.Length != pf.Size) Fail("크기가 목록과 다름: " + e.FullName);
            // The path is built from the manifest name, which passed SafeName, so it stays one
            // element inside destDir.
            var path = Path.Combine(destDir, pf.Path); // pf.Path = 목록에 적힌 이름
            using (var s = e.Open())
            using (var o = new FileStream(path, FileMode.CreateNew, FileAccess.Write))
            {
                var buf = new byte[81920];
                long done = 0;
                int r;
                // Bytes are counted as they are read, and reading stops as soon as they exceed the
                // listed size, whatever e.Length says.
                while ((r = s.Read(buf, 0, buf.Length)) > 0)
                {
                    done += r;
                    if (done > pf.Size) Fail("크기가 목록과 다름: " + e.FullName);
                    o.Write(buf, 0, r);
                }
            }
            using var fs = File.OpenRead(path);
            // The hash is taken from the written file, not from the archive stream.
            if (fs.Length != pf.Size || Convert.ToHexString(SHA256.HashData(fs)) != pf.Sha256) Fail("SHA-256 이 목록과 다름: " + e.FullName);
        }
        // 목록에 있는데 Zip에 빠진 파일이 있으면 실패로 본다.
        if (seen.Count != want.Count) Fail("목록의 파일이 빠져 있음");
        return manifest;
    }
}
