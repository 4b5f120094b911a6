using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Zennerix.Core.Licensing;

/// <summary>
/// 파일에 쌓는 라이선스 요청 목록. 프로세스 안 잠금으로 묶고,
/// 쓰기는 임시 파일→원자적 교체로 갑니다.
/// </summary>
public static class LicenseRequestStore
{
    public const int KeepDays = 395;

    /// <summary>누적본 상한(넘으면 새 요청을 거절).</summary>
    public const int MaxItems = 5_000;

    /// <summary>처리 대기(대기) 상태인 같은 곳의 요청 개수 상한 — 요청 종류를 합해 셉니다.</summary>
    public const int MaxPendingPerWho = 3;

    public static List<LicenseRequest> Load(string file)
    {
        lock (Gate)
        {
            try
            {
                return File.Exists(file)
                    ? JsonSerializer.Deserialize<List<LicenseRequest>>(File.ReadAllText(file), Json) ?? new()
                    : new();
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
            {
                // A missing, corrupt or unreadable file loads as an empty list, and the next
                // saving Update writes that empty list over it.
                return new();
            }
        }
    }

    public static void Save(string file, List<LicenseRequest> list)
    {
        lock (Gate)
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(file))!;
            Directory.CreateDirectory(dir);
            var tmp = file + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(list, Json), new UTF8Encoding(false));
            if (File.Exists(file))
            {
                // 원자적 교체 — 읽는 쪽은 반쯤 쓰인 파일을 보지 않습니다.
                File.Replace(tmp, file, destinationBackupFileName: null);
            }
            else
            {
                File.Move(tmp, file);
            }
        }
    }

    /// <summary>잠근 채 읽어 바꾼 뒤 저장.</summary>
    public static T Update<T>(string file, Func<List<LicenseRequest>, (T Result, bool Save)> f)
    {
        // Monitor is reentrant, so the nested Load and Save take Gate again without deadlock. It
        // orders threads of this process only.
        lock (Gate)
        {
            var list = Load(file);
            var (result, save) = f(list);
            if (save) Save(file, list);
            return result;
        }
    }

    /// <summary>요청 접수 — 쌓인 양을 다스린 뒤 새 요청을 돌려줍니다.</summary>
    public static (LicenseRequest? Saved, string? Problem) Add(string file, LicenseAsk a, DateTime now)
    {
        if (LicenseRequestCodec.Problem(a) is { } shape)
            return (null, shape);
        return Update(file, list =>
        {
            // 처리된 지 오래된 것(395일) — 시각이 없는 옛 것은 남겨 둡니다.
            list.RemoveAll(x => x.Status != "대기" && x.HandledAt is { } t && (now - t).TotalDays > KeepDays);

            // Counts pending requests of all kinds for the trimmed Who, before the MaxItems check.
            if (list.Count(x => x.Who == a.Who.Trim() && x.Status == "대기") >= MaxPendingPerWho)
                return (((LicenseRequest?)null, "이미 처리를 기다리는 요청이 있습니다. 운영자가 처리하면 알려 드립니다."), false);
            if (list.Count >= MaxItems)
                return (((LicenseRequest?)null, "지금은 요청을 받을 수 없습니다 (요청이 너무 많음). 잠시 뒤 다시 하세요."), false);

            var req = LicenseRequestCodec.ToRequest(a, now);
            list.Add(req);
            return (((LicenseRequest?)req, null), true);
        });
    }

    /// <summary>상태 확인 — 받아 가기 열쇠의 해시가 일치해야만 답을 냅니다.</summary>
    public static LicenseAnswer? Answer(string file, string id, string ticket, DateTime now)
    {
        // A null ticket hashes as empty text. An unknown id and a wrong ticket both give null, so
        // the caller cannot tell them apart.
        var hash = LicenseRequestCodec.Hash(ticket ?? "");
        return Update(file, list =>
        {
            var req = list.FirstOrDefault(x => x.Id == id);
            if (req is null || !CryptographicOperations.FixedTimeEquals(
                    Encoding.ASCII.GetBytes(req.TicketHash), Encoding.ASCII.GetBytes(hash)))
                return ((LicenseAnswer?)null, false);
            var changed = false;
            // 처리를 마친 건을 최초로 받아 가는 순간 전달 시각을 찍습니다.
            if (req.Status != "대기" && req.Delivered is null) { req.Delivered = now; changed = true; }
            return (new LicenseAnswer(req.Id, req.Status, req.Result, req.Code), changed);
        });
    }

    static readonly object Gate = new();
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
}
