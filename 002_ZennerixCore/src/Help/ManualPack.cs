namespace Zennerix.Core.Help;

using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Collections.Generic;
using System.IO.Compression;

/// <summary>완성된 설명서 묶음.</summary>
/// <remarks>
/// HTML과 <c>img/</c>의 사진은 그대로 묶으며, 묶음 안의 이름은 검사한 뒤에만 풀어 쓴다.
/// </remarks>
public static class ManualPack
{
    /// <summary>최상위 <c>.html</c> 또는 <c>img/</c> 바로 아래 <c>.webp</c>만 허용한다.</summary>
    public static bool SafeName(string name)
    {
        int length = name.Length;
        // Names must be 1 to 119 characters long, with no "..", no backslash and no root, so every
        // kept entry stays inside the unpack folder.
        if (length > 0 && length < 120 && !name.Contains("..", StringComparison.Ordinal) && !name.Contains('\\') && !Path.IsPathRooted(name))
        {
            // The name has either no slash or exactly one slash, right after "img/": "img/a.webp"
            // passes, while "img/x/a.webp" and "doc/a.html" fail.
            if (name.IndexOf('/') < 0 || name.StartsWith("img/", StringComparison.Ordinal) && name.IndexOf('/', 4) < 0)
            {
                // Extensions are matched case-sensitively, so ".HTML" fails.
                return name.EndsWith(".html", StringComparison.Ordinal) || name.EndsWith(".webp", StringComparison.Ordinal);
            }
        }
        return false;
    }

    /// <summary>묶음에서 안전한 이름의 파일만 읽어 들인다.</summary>
    public static Dictionary<string, byte[]> Read(Stream zip)
    {
        var files = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        using var archive = new ZipArchive(zip, ZipArchiveMode.Read);
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            if (!SafeName(entry.FullName))
                continue;
            using Stream input = entry.Open();
            using var buffer = new MemoryStream();
            input.CopyTo(buffer);
            // If an entry name repeats, the last copy is kept.
            files[entry.FullName] = buffer.ToArray();
        }
        return files;
    }

    /// <summary>판마다 폴더를 따로 두고 풀며, <c>.ok</c> 표시가 있으면 이미 풀린 것을 쓴다.</summary>
    public static string Unpack(Stream zip, string helpRoot, string version)
    {
        // Only letters, digits, '-' and '.' of the version are kept, so "1.2 beta" gives the
        // folder "manual_1.2beta".
        string dir = Path.Combine(helpRoot, "manual_" + string.Concat(version.Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '.')));
        string marker = Path.Combine(dir, ".ok");
        if (File.Exists(marker))
            return dir;

        Directory.CreateDirectory(Path.Combine(dir, "img"));
        foreach (var (name, bytes) in Read(zip))
        {
            File.WriteAllBytes(Path.Combine(dir, name.Replace('/', Path.DirectorySeparatorChar)), bytes);
        }
        // The marker is written last, so an interrupted unpack is redone on the next call.
        File.WriteAllText(marker, version);
        return dir;
    }

    /// <summary>원하는 설명서 항목으로 바로 넘어가는 페이지를 만들고 그 경로를 돌려준다.</summary>
    public static string Jump(string dir, string book, string topicId)
    {
        if (!SafeName(book + ".html"))
            book = "index";

        // A topic id of 1 to 60 ASCII letters, digits or hyphens becomes the fragment. Any other
        // id opens the top of the page.
        string anchor = topicId is { Length: > 0 and <= 60 } && topicId.All(c => char.IsAsciiLetterOrDigit(c) || c == '-')
            ? topicId
            : null;
        string target = book + ".html" + (anchor == null ? "" : "#" + anchor);
        string path = Path.Combine(dir, "열기_" + (anchor ?? book) + ".html");
        string href = WebUtility.HtmlEncode(target);
        File.WriteAllText(path,
            $"<!doctype html><html lang=ko><head><meta charset=utf-8><meta http-equiv=refresh content=\"0;url={href}\"><title>Zennerix 설명서</title></head><body><a href=\"{href}\">설명서 열기</a></body></html>",
            new UTF8Encoding(true));
        return path;
    }
}
