using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Zennerix.Core.Updates;

/// <summary>
/// Trusted release manifest lab.
///
/// A manifest contains product/version and exact regular-file size/SHA256.
/// The manifest itself is signed by ReleaseSignatureLab. Verification requires
/// exact file set and no junctions, symlinks or extra files.
/// </summary>
public static class ReleasePackageLab
{
    private const int MaxFiles = 10_000;
    private static void Require(bool condition)
    {
        if (!condition) throw new InvalidDataException("Invalid release package");
    }
    private static bool SafePath(string p)
    {
        if (p.Length == 0 || p.Length > 240) return false;
        // Each '/'-separated segment must be 1-100 characters from [A-Za-z0-9_.-], so backslashes,
        // drive colons and empty segments are rejected. A segment is also rejected if it is "." or
        // "..", ends in a dot, or starts with a reserved device name, which also catches
        // "con.txt".
        return p.Split('/').All(s => Regex.IsMatch(s, @"\A[A-Za-z0-9_.-]{1,100}\z") && s != "." && s != ".." && !s.EndsWith('.') && !Regex.IsMatch(s.Split('.')[0], @"\A(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant));
    }
    private static void CheckNode(string path)
    {
        Require((File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0);
    }
    private static Entry[] Scan(string root)
    {
        root = Path.GetFullPath(root);
        Require(Directory.Exists(root));
        // Checks the root and every ancestor for reparse points, so a link above the root cannot
        // redirect the scan.
        for (DirectoryInfo? d = new(root); d is not null; d = d.Parent) CheckNode(d.FullName);
        var list = new List<Entry>();
        // Case-insensitive, so two entries that differ only in case make the scan fail.
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var stack = new Stack<string>(); stack.Push(root);
        int total = 0;
        while (stack.Count > 0)
        {
            foreach (var item in Directory.EnumerateFileSystemEntries(stack.Pop()))
            {
                // Counts directories as well as files, so this cap of 20,000 is separate from
                // MaxFiles.
                Require(++total <= 20_000);
                CheckNode(item);
                var rel = Path.GetRelativePath(root, item).Replace(Path.DirectorySeparatorChar, '/');
                Require(SafePath(rel) && set.Add(rel));
                if (Directory.Exists(item)) { stack.Push(item); continue; }
                Require(list.Count < MaxFiles);
                using var fs = new FileStream(item, FileMode.Open, FileAccess.Read, FileShare.Read);
                long size = fs.Length; string hash = Convert.ToHexString(SHA256.HashData(fs));
                // Compares the length read before hashing with the length after, so a file that
                // changes size while being hashed is rejected.
                Require(fs.Length == size);
                list.Add(new(rel, size, hash));
            }
        }
        Require(list.Count > 0);
        // Ordinal sorting makes the manifest bytes the same for the same tree on any culture.
        return list.OrderBy(e => e.Path, StringComparer.Ordinal).ToArray();
    }
    /// <summary>
    /// Each part has 1-9 digits with no leading zeros, for example "10.0.3".
    /// </summary>
    private static bool ValidVersion(string v) => Regex.IsMatch(v, @"\A(0|[1-9][0-9]{0,8})\.(0|[1-9][0-9]{0,8})\.(0|[1-9][0-9]{0,8})\z");
    /// <summary>
    /// Builds a manifest from a fully staged package, bounded to 4 MiB.
    /// Entries cover all regular files and are sorted ordinally by path.
    /// </summary>
    public static byte[] CreateManifest(string root, string version)
    {
        Require(ValidVersion(version));
        var e = new Manifest("Zennerix", version, Scan(root));
        var bytes = JsonSerializer.SerializeToUtf8Bytes(e);
        Require(bytes.Length <= ReleaseSignatureLab.MaxManifestBytes);
        return bytes;
    }
    private static void Fields(JsonElement e, params string[] expected)
    {
        Require(e.ValueKind == JsonValueKind.Object);
        var set = new HashSet<string>(expected, StringComparer.Ordinal);
        // Remove fails on an unknown or repeated property name, and the count check catches a
        // missing one, so the object must have exactly these fields.
        foreach (var property in e.EnumerateObject()) Require(set.Remove(property.Name));
        Require(set.Count == 0);
    }
    /// <summary>
    /// Returns false for every signature/JSON/shape/path mismatch, unsafe filesystem node, version substitution or file substitution detected before or after a package exists.
    /// </summary>
    public static bool Verify(string root, byte[] manifest, byte[] signature, byte[] trustedSpki, string expectedVersion)
    {
        try
        {
            // The signature is checked before any JSON is parsed.
            if (!ReleaseSignatureLab.Verify(manifest, signature, trustedSpki)) return false;
            using var doc = JsonDocument.Parse(manifest, new JsonDocumentOptions { MaxDepth = 8 });
            var r = doc.RootElement;
            Fields(r, "Product", "Version", "Files");
            Require(r.GetProperty("Product").GetString() == "Zennerix" && ValidVersion(expectedVersion) && r.GetProperty("Version").GetString() == expectedVersion);
            var files = r.GetProperty("Files");
            Require(files.ValueKind == JsonValueKind.Array && files.GetArrayLength() is > 0 and <= MaxFiles);
            var expected = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in files.EnumerateArray())
            {
                Fields(f, "Path", "Size", "Sha256");
                string p = f.GetProperty("Path").GetString() ?? "", h = f.GetProperty("Sha256").GetString() ?? "";
                long s = f.GetProperty("Size").GetInt64();
                // The hash must be uppercase hex, which matches what Convert.ToHexString writes.
                // TryAdd rejects paths that differ only in case.
                Require(SafePath(p) && s >= 0 && Regex.IsMatch(h, @"\A[0-9A-F]{64}\z") && expected.TryAdd(p, new(p, s, h)));
            }
            var actual = Scan(root);
            Require(actual.Length == expected.Count);
            // Lookup ignores case, but record equality compares Path ordinally, so "A.dll" in the
            // manifest does not match "a.dll" on disk.
            foreach (var a in actual) Require(expected.TryGetValue(a.Path, out var e) && e == a);
            return true;
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException or JsonException or FormatException or CryptographicException)
        { return false; }
    }

    public sealed record Entry(string Path, long Size, string Sha256);
    public sealed record Manifest(string Product, string Version, Entry[] Files);
}
