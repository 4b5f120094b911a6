using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace Zennerix.Core.Commercial;

/// <summary>
/// 이 빌드가 신뢰하는 공개키.
/// </summary>
public static class TrustedKeys
{
    /// <summary>
    /// KeyId must be uppercase hex of SHA-256 over the SPKI bytes, as Convert.ToHexString produces.
    /// Lowercase never matches.
    /// </summary>
    public sealed record Key(string Name, string KeyId, string SpkiBase64)
    {
        /// <summary>
        /// Decoded again on every access. Invalid base64 throws FormatException.
        /// </summary>
        public byte[] Spki => Convert.FromBase64String(SpkiBase64);
    }

    /// <summary>KEY_ID(SPKI의 SHA-256)와 RSA-3072인지 확인한 뒤 SPKI를 돌려준다.</summary>
    public static byte[][] Load(IEnumerable<Key> keys) =>
        keys.Select(k =>
        {
            var spki = k.Spki;
            // Runs before parsing, so a mistyped or swapped key string is caught by name.
            if (Convert.ToHexString(SHA256.HashData(spki)) != k.KeyId)
                throw new CryptographicException($"공개키 {k.Name} 의 KEY_ID 가 맞지 않습니다");

            using var rsa = RSA.Create();
            rsa.ImportSubjectPublicKeyInfo(spki, out int read);
            // A read count short of the length means trailing bytes after the SPKI. Those are
            // rejected, as is any RSA size other than 3072.
            if (read != spki.Length || rsa.KeySize != 3072)
                throw new CryptographicException($"공개키 {k.Name} 가 RSA-3072 가 아닙니다");
            // Returns the bytes rather than the RSA object, because that object is disposed when
            // the lambda ends.
            return spki;
        }).ToArray();

    /// <summary>
    /// These entries are checked only when passed through Load.
    /// </summary>
    public static readonly Key[] Update = new[]
    {
        new Key("release",       "28CC6EF6CFF81E8BA4CC28A4F0B7721FB5C9EDBE5C88170758E039183601ED29",
                "MIIBojANBgkqhkiG9w0BAQEFAAOCPK9IDJYKsiQQENXVlh7a+u0EaK+qnVgw2EYwarGAPrGVhh3ldLAfoJLxGBViburNRoTHxjtM6TCTBPw/YJXnV4yRMHlWrcIJfoxO1EL2LNBznXdXhFpj4/luScZpTtGVF2f7v5kqh4vaFjbJ6IZM4ItB54K+8VckPt9Rznoqx8Ix43tpG1gzMbCXMypAtvuwGbuLmi2BcvhhghWE6aao0/iEhgMoXQFDU1RM6467ZWr3O3zQvOHz6cTTbmMmY9rcF+VU8QHMCh0SXAZmIChS+hItEVKAFfKFL/wbEvGNXOEoDQ78qQN5Akq7dboebirO2bDAKSeRpAK/sgvgGOiElwQJO7mO6pxnqkFr22VceHCmCcmtTMHwKwWYL4rK4AUwWMTAmylVmdvPNSm+UfetSjD0vKFVFpFp7tNCmzGH+3pIZAkGxEQjCqNxNJ7fMg1czKm3KLdETqfGncQt6UnXuVo0txdXKX2q2AR7R5n9CFNBIURR17b48oNmQO+MSm1rQ+u85yB7YN7nBmohNmDDAYM="),
        new Key("release-spare", "8F07111C03A963281DA8D982808485872CAA56C0517FFFAC50E0DBC74576CEC8",
                "MIIBojANBgkqhkiG9w0BAQEFAAOCRN1TFZLHokGVKFMEuY0FCDSr7md+Y35MSqrXH8ajZBj4QtrMwEG9Lp9IiE0gKV+yoDFBvLX1JwUY/NhRFo7dENUyszvcMVAoNSGj/3byzu8QMb/gMaSz2ukKyJgCrdh+NHNeCOINBmNsUnw8iZO/mD7FpvH6osSpGumOcsXhYsV02U40PrHe1N0gKu7jMOZJqVsmDY3ozrtOayFsPDae8yzJvwa794s9GKx1HUl4fxnfsvuOrRbejyObrlAgtm4rUHzd+pPQcO91m+DVt2QkLByreB/pDOgyj1hoKLTcL7jsmvbOHKcowv4niEGgH+GapZyp89Q704iu4s+wcTz5ZpKbntDi9updOyAaPcj5aIZEi2AdspJjZOvxyAy8W5lBsEsu5QOeW8yez7gKEyo+AvgsrhjMofpeGkRfB4KRCmMDU89w5vqpys5rArcuP2VbjVOSiu06uAlv0iyD5zDnO7kE/WfNg+XRiLNrQ1s8V17MlRSDLUfmkQX0PUTvl6hCtTUTFkb90hYRKDMnVrCOPHR="),
    };

    public static readonly Key[] Pack = new[]
    {
        new Key("pack",       "F61A3EE56322CEE18104F0D63C6708991BEB0A39C5170AF6A8B410932ACED0D3",
                "MIIBojANBgkqhkiG9w0BAQEFAAOCZK4XRFJPnzWLETIX4Vxr9g8LeqDGkEtlkGw0cSDL1iSDY0ULPEUUOMEvLdcVqmTLQkqtzqcja9p9s0kPjntagQYn5W/bYyW0zgozHqta12sqQ349A7kBetQ43aPiTz4E7ivH0YarajTP89sAxyJz/364daOqN1Z/klh6c64MaF4VUtQQywFPTdvPORWSSOsQUHjNECA6GQ3OBS+0pXOISGQ6LvPYX/v6TXunI86mCmUFdtMP+5hfP2+0goL6WXj7dSMcxtRT2EoIELgAqJqI7gvtrfpepajji5GJH6tMh1mh+4Uf88CDKhHzMqKjyP2agXvCbbjoMPfcgNCc8kvqisbi+C7aRywvPf00KwA6TxmXwSUyfeJnCJi0cwhCoCbpSP8fFc+VjMigCztDukA2o5SYJHHUIjaZR/b4cM7AUEpuA1w4ItCIqtZKof4gcx9d9d/avJP/UVj748GhbPa17PX/T+BIfFRVcK0bcoPPO4O+Psjt9ZDpqN8PEoVV2W4BQtlPZiW6zzPbcwNJPrSTDJB="),
        new Key("pack-spare", "A5EC99D9CE4259F24D2690E39655152B2EFA6A1634426558729312D77B2A85ED",
                "MIIBojANBgkqhkiG9w0BAQEFAAOCRS6ADXVBboDQGXNQhUiHtA4peGufrBxAO5sWnfeWVOrcfZg2NcCD6PXt79AgcLyC5wJ4HmQdDT9quEgp+UXkhI5s4CvskBIwT1/NhjWWvJNgCmjrMp04lX/3gk/zWA5W58SKfqp6YhPRh/e2mos9Wpq+ccOz4onjW8yU5ExBa48grL0hS25K8GldXRs18vyJRbX2WdIuZu3TtkrOG3QNSevMh0TV0ARYd49UIItz/qcD85kZR3pNyzFOkFmyJMkQtbGnhqlmh6pPafV/0SlX0Zyx9783cydHLLXI6l5mdnt23W4OtUumwanpVCNRGbd0cFwLaftNhshSkNZhBGUfBJ8rTUlFsEle33L6p2qfgI/mYXIbdoyhP1L9dr1cCzQFU1xdu1lPK8YVetkM5pgyiqE/GNg2+5pZuJWIVWc7LbHJJU7ThXkhBrzx0vAxB2fS7HTg8F+NWLJH+fudpP66PstZ+DAtdeyXsrrMCZaHyWdIrb3hx/s85JmBNCHKdesVnl8xhoM0UrLhCau7XrXREMM="),
    };
}
