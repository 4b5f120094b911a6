using System.Globalization;
namespace Zennerix.Core.Changes;

/// <summary>
/// 자격 증명 도용 자물쇠.
/// LSA 보호 실행 (RunAsPPL) = HKLM Lsa\RunAsPPL 을 1/2 로 설정, WDigest 일반 자격 = UseLogonCredential
/// 을 0 으로 설정. 값이 없으면 "-" 로 기록한다.
/// </summary>
public static class LsaHelper
{
    public const int MinBuildNoLock = 22621; // Windows 11 22H2
    public const string LsaKey = @"SYSTEM\CurrentControlSet\Control\Lsa";
    public const string WDigestKey = @"SYSTEM\CurrentControlSet\Control\SecurityProviders\WDigest";

    /// <summary>RunAsPPL 이 1 또는 2 이면 보호됨 — 1 = UEFI 잠금(되돌리기 어려움), 2 = 일반.</summary>
    public static bool LsaOn(int? runAsPpl) => runAsPpl is 1 or 2;

    /// <summary>WDigest UseLogonCredential 1 = LSASS 평문 자격(Win10+ 기본 0).</summary>
    public static bool WDigestBad(int? v) => v == 1;

    /// <summary>
    /// A null build is never eligible.
    /// </summary>
    public static bool CanTurnOnLsa(int? build) => build is >= MinBuildNoLock;

    /// <summary>점검이 읽은 이전 상태 문자열. 각각 값 또는 "-"=없음.</summary>
    public static string Prev(int? runAsPpl, int? wdigest)
    {
        // Null or negative values are recorded as "-". For example, Prev(2, null) gives
        // "RunAsPPL=2;UseLogonCredential=-".
        var r = runAsPpl is int a && a >= 0 ? a.ToString(CultureInfo.InvariantCulture) : "-";
        var w = wdigest is int b && b >= 0 ? b.ToString(CultureInfo.InvariantCulture) : "-";
        return $"RunAsPPL={r};UseLogonCredential={w}";
    }

    /// <summary>-> 실패 시 null — 모르는 키나 0~2 밖의 값이면 파싱하지 않는다.</summary>
    public static (int? RunAsPpl, int? WDigest)?
        ParsePrev(string s)
    {
        int? r = null, w = null;
        var n = 0;
        foreach (var part in s.Split(';'))
        {
            var kv = part.Split('=');
            if (kv.Length != 2) return null;
            // -9 marks an unreadable or out-of-range value, because "-" already stands for null
            // and valid values are 0 to 2.
            int? v = kv[1] == "-" ? null : int.TryParse(kv[1], out var p) && p >= 0 && p <= 2 ? p : -9;
            if (v == -9) return null;
            switch (kv[0])
            {
                case "RunAsPPL": r = v; n++; break;
                case "UseLogonCredential": w = v; n++; break;
                default: return null;
            }
        }
        // Both keys must appear. Text that lacks either one returns null.
        return n == 2 ? (r, w) : null;
    }
}
