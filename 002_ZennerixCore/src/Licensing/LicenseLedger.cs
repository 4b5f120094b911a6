using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Zennerix.Core.Licensing;

public sealed class LedgerEntry
{
    public string Id { get; set; } = "";
    public string Customer { get; set; } = "";
    public string Contact { get; set; } = "";
    public string Memo { get; set; } = "";
    public int MaxDevices { get; set; }
    public DateOnly Starts { get; set; }
    public DateOnly Expires { get; set; }
    public string Text { get; set; } = "";
    public DateTime IssuedAt { get; set; }
    public string Status { get; set; } = "발급";   // 발급 / 폐기
    public DateTime? RevokedAt { get; set; }
    public string RevokeReason { get; set; } = "";
    public string Replaces { get; set; } = "";                 // 이전 번호를 이어 쓴 경우
}

public sealed record LedgerSummary(
    int Valid,          // 유효 + 곧 만료 + 시작 전
    int ExpiringSoon,
    int Expired,
    int Revoked,
    int ValidDevices,   // Valid로 센 번호의 PC 합계
    int Customers);     // Valid로 센 번호의 고객 수(중복 제거)

// 발급자 로컬 대장. 번호·고객·만료일·기기 수·폐기 여부와 라이선스 문자열을 담는다.
public sealed partial class LicenseLedger
{
    public List<LedgerEntry> Entries { get; set; } = new();

    public const int SoonDays = 30;

    static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static LicenseLedger Load(string path)
    {
        if (!File.Exists(path)) return new();
        // A file that holds JSON null also yields an empty ledger.
        try { return JsonSerializer.Deserialize<LicenseLedger>(File.ReadAllText(path), Json) ?? new(); }
        catch (JsonException e)
        {
            // 묻지 않고 빈 대장으로 돌리지 않는다 — 다음 저장이 원본을 덮어쓰므로.
            throw new InvalidDataException($"발급 대장을 읽지 못했습니다 ({path}). 같은 폴더의 .bak 파일로 되살릴 수 있습니다: {e.Message}", e);
        }
    }

    public void Save(string path)
    {
        var tmp = path + ".tmp";
        // Writing to .tmp first means a failed write leaves the current ledger file untouched.
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json), new UTF8Encoding(false));
        // 바로 덮어쓰지 않고 .bak에 남긴다. 다음 발급은 이 대장을 다시 읽어야 해서
        // 한 번 깨지면 같은 예외로 멎는다(발급이 전면 중단) — 되살릴 길이 있어야 한다.
        if (File.Exists(path)) File.Replace(tmp, path, path + ".bak");
        else File.Move(tmp, path);
    }

    /// <summary>
    /// Ids match case-insensitively, so Add and Import reject an id that differs only in case.
    /// </summary>
    public LedgerEntry? Find(string id) => Entries.FirstOrDefault(e => string.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase));

    // 같은 번호가 이미 있으면 예외를 던진다.
    public LedgerEntry Add(LicenseInfo l, string text, DateTime now, string contact = "", string memo = "", string replaces = "")
    {
        if (Find(l.Id) is not null) throw new InvalidOperationException($"이미 대장에 있는 번호입니다: {l.Id}");
        var e = new LedgerEntry
        {
            Id = l.Id, Customer = l.Customer, MaxDevices = l.MaxDevices,
            Starts = l.Issued, Expires = l.Expires, Text = text.Trim(),
            IssuedAt = now, Contact = Clip(contact, 100), Memo = Clip(memo, 200), Replaces = replaces,
        };
        Entries.Add(e); return e;
    }

    // 고객이 보낸 라이선스 문자열을 검증해 대장에 넣는다.
    // 실패하면 사유를, 성공이면 null을 돌려준다 — 넣기 전에 검증해 틀린 문자열이 대장에 남지 않게 한다.
    public string? Import(string text, IEnumerable<byte[]> keys, DateTime now, string memo = "가져옴")
    {
        var p = LicenseCodec.Verify(text, keys);
        if (p.Info is null) return p.Error;
        // This is checked here so that a duplicate returns a reason instead of letting Add throw.
        if (Find(p.Info.Id) is not null) return $"이미 대장에 있는 번호입니다: {p.Info.Id}";
        Add(p.Info, text, now, memo: memo);
        return null;
    }

    // 다른 대장에서 번호를 가져온다.
    // - 대장에 없는 번호: 서명을 검증한 뒤 추가한다.
    // - 양쪽에 있는 번호: 폐기 소식만 옮긴다. 기간·PC 수가 달라도 폐기로 맞춰지는 쪽이 안전하다
    //   (대장 파일이 조작돼도 유효로만 올라가지는 않는다).
    public (int added, int revoked) Merge(LicenseLedger other, IEnumerable<byte[]> keys)
    {
        // The keys are listed once because every unknown entry is verified against the same keys.
        var ks = keys.ToList();
        int added = 0, revoked = 0;
        foreach (var src in other.Entries)
        {
            var mine = Find(src.Id);
            if (mine is null)
            {
                // Only Text is verified. The entry's other fields are taken as they are stored in
                // the other ledger.
                if (LicenseCodec.Verify(src.Text, ks).Info is null) continue;
                // The other ledger's object itself is added, along with its status and revocation
                // details.
                Entries.Add(src); added++; continue;
            }
            // Only 발급 to 폐기 is copied. A local revocation is never undone, and the other fields of
            // a shared number stay as they are.
            if (src.Status == "폐기" && mine.Status != "폐기")
            {
                mine.Status = "폐기"; mine.RevokedAt = src.RevokedAt; mine.RevokeReason = src.RevokeReason; revoked++;
            }
        }
        return (added, revoked);
    }

    // 폴더(하위 폴더 포함)의 라이선스 파일(라이선스_*.txt)을 한꺼번에 넣는다. 같은 번호는 건너뛴다.
    public int ImportFolder(string dir, IEnumerable<byte[]> keys, DateTime now)
    {
        if (!Directory.Exists(dir)) return 0;
        var ks = keys.ToList();
        int n = 0;
        // Ordinal order makes runs repeatable. When two files hold the same number, the first one
        // in this order is kept.
        foreach (var f in Directory.GetFiles(dir, "라이선스_*.txt", SearchOption.AllDirectories).OrderBy(x => x, StringComparer.Ordinal))
        {
            string text;
            // Only IOException is skipped. Any other exception stops the run, and files read
            // before it stay added.
            try { text = File.ReadAllText(f).Trim(); } catch (IOException) { continue; }   // 다른 프로그램이 잡고 있으면 넘어간다.
            // The file's write time becomes IssuedAt. Failed verifications and duplicates are not
            // counted.
            if (Import(text, ks, File.GetLastWriteTime(f), "파일에서 가져옴") is null) n++;
        }
        return n;
    }

    public string? Revoke(string id, string reason, DateTime now)
    {
        var e = Find(id);
        if (e is null) return "없는 번호입니다";
        if (e.Status == "폐기") return "이미 폐기됐습니다";
        if (string.IsNullOrWhiteSpace(reason)) return "폐기 이유를 적어야 합니다";
        e.Status = "폐기"; e.RevokedAt = now; e.RevokeReason = Clip(reason, 200);
        return null;
    }

    // 대장의 폐기 번호로 만드는 공개 명부. 폐기된 번호만 담고 고객 이름 등은 넣지 않는다.
    public RevocationList RevocationList(DateTime utcNow) =>
        new(utcNow, Entries.Where(e => e.Status == "폐기").Select(e => e.Id).OrderBy(x => x, StringComparer.Ordinal).ToList(), 1);

    public static LedgerState State(LedgerEntry e, DateOnly today)
    {
        // Order matters: revoked wins over expired, and expired wins over not started.
        if (e.Status == "폐기") return LedgerState.Revoked;
        if (e.Expires < today) return LedgerState.Expired;
        if (e.Starts > today) return LedgerState.NotStarted;
        // The limit is inclusive: expiring today or in 30 days gives ExpiringSoon, and 31 days
        // gives Valid.
        return e.Expires.DayNumber - today.DayNumber <= SoonDays ? LedgerState.ExpiringSoon : LedgerState.Valid;
    }

    public static string Korean(LedgerState s) => s switch
    {
        LedgerState.Valid => "유효",
        LedgerState.ExpiringSoon => "곧 만료",
        LedgerState.NotStarted => "시작 전",
        LedgerState.Expired => "만료",
        _ => "폐기",
    };

    /// <summary>
    /// The result is clamped to 0 after expiry. Before Starts it still counts the days up to
    /// Expires.
    /// </summary>
    public static int DaysLeft(LedgerEntry e, DateOnly today) => Math.Max(0, e.Expires.DayNumber - today.DayNumber);

    public LedgerSummary Summary(DateOnly today)
    {
        var rows = Entries.Select(e => (e, s: State(e, today))).ToList();
        // This matches LedgerSummary.Valid, so ExpiringSoon and NotStarted rows are counted here
        // too. Customers are made distinct by exact, case-sensitive name.
        var live = rows.Where(x => x.s is LedgerState.Valid or LedgerState.ExpiringSoon or LedgerState.NotStarted).Select(x => x.e).ToList();
        return new(
            Valid: live.Count,
            ExpiringSoon: rows.Count(x => x.s == LedgerState.ExpiringSoon),
            Expired: rows.Count(x => x.s == LedgerState.Expired),
            Revoked: rows.Count(x => x.s == LedgerState.Revoked),
            ValidDevices: live.Sum(e => e.MaxDevices),
            Customers: live.Select(e => e.Customer).Distinct().Count());
    }

    public IEnumerable<LedgerEntry> Search(string q) => string.IsNullOrWhiteSpace(q)
        ? Entries
        : Entries.Where(e => e.Customer.Contains(q, StringComparison.OrdinalIgnoreCase)
                          || e.Id.Contains(q, StringComparison.OrdinalIgnoreCase)
                          || e.Contact.Contains(q, StringComparison.OrdinalIgnoreCase)
                          || e.Memo.Contains(q, StringComparison.OrdinalIgnoreCase));

    // DateOnly는 Excel에서 날짜가 아니라 문자열로 들어가 필터·정렬이 깨지므로 ISO로 쓴다.
    public string ToCsv(DateOnly today)
    {
        // Only fields that contain a comma, quote or line break are quoted, and inner quotes are
        // doubled.
        string Q(string s) => s.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";
        var sb = new StringBuilder("번호,고객,PC수,시작,만료,남은일,상태,연락처,메모,발급일시,폐기일시,폐기이유,대신하는번호\r\n");
        foreach (var e in Entries.OrderBy(e => e.IssuedAt))
            sb.Append(string.Join(",", new[] { Q(e.Id), Q(e.Customer), e.MaxDevices.ToString(CultureInfo.InvariantCulture),
                e.Starts.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), e.Expires.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                DaysLeft(e, today).ToString(CultureInfo.InvariantCulture), Korean(State(e, today)), Q(e.Contact), Q(e.Memo),
                e.IssuedAt.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                e.RevokedAt?.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) ?? "",
                Q(e.RevokeReason), Q(e.Replaces) })).Append("\r\n");
        return sb.ToString();
    }

    // 파일명에 쓰는 고객명. 글자·숫자·'-'·'_'만 남기고 30자로 줄인다.
    [GeneratedRegex(@"[^\p{L}\p{N}\-_]")]
    private static partial Regex SafeChars();

    public static string SafeName(string s)
    {
        var t = SafeChars().Replace(s, "");
        // For example, "A&B Co." becomes "ABCo", and a name with no allowed characters becomes
        // "고객".
        return t.Length == 0 ? "고객" : (t.Length <= 30 ? t : t[..30]);
    }

    static string Clip(string s, int n)
    {
        s = s.Trim();
        return s.Length <= n ? s : s[..n];
    }
}
