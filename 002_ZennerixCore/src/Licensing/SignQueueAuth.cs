using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Zennerix.Core.Remote;

namespace Zennerix.Core.Licensing;

// 자동 서명 큐 클라우드↔PC 확인
//
// PC는 매 확인 요청마다 자동 서명(ActionSigner)으로 묶인 확인 머리글을 보내요. 클라우드는
// 공급자 공개키로 검증하고 1회용 값을 기억해 두 번 쓰지 못하게 해요.
//
// 서명할 값: 접두어 | 목적 | 호스트 | 시각 | 1회용 값. 목적을 넣어 두면 큐를 읽으려고 서명한
// 값으로 결과를 위조하지 못해요. 시각은 ±5분.

public static class SignQueueAuth
{
    public const string Prefix = "MTSQ1";
    public const string Header = "X-Zennerix-Sign";
    public const string QueuePath = "/api/v1/license/sign-queue";
    public const string ResultPath = "/api/v1/license/sign-result";
    public const int MaxSkewSeconds = 300;

    /// <summary>
    /// Host is trimmed and lowercased so both sides sign the same text whatever its case. Putting
    /// the purpose in the text stops a "queue" header from passing as "result".
    /// </summary>
    public static string Message(string purpose, string host, long unix, string nonce)
        => $"{Prefix}|{purpose}|{host.Trim().ToLowerInvariant()}|{unix}|{nonce}";

    public static string Make(IActionSigner key, string purpose, string host, DateTime nowUtc)
    {
        var unix = new DateTimeOffset(nowUtc, TimeSpan.Zero).ToUnixTimeSeconds();
        // 12 random bytes give 24 hex characters, which is inside the 16–64 length that Check
        // accepts.
        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(12));
        var sig = key.Sign(Encoding.UTF8.GetBytes(Message(purpose, host, unix, nonce)));
        return $"{Prefix}.{unix}.{nonce}.{ActionSigning.B64Url(sig)}";
    }

    // 확인 — 클라우드 쪽
    public static string? Check(
        string header,
        string purpose,
        string host,
        DateTime nowUtc,
        IReadOnlyList<byte[]> vendorKeys,
        NonceBook nonces)
    {
        var parts = (header ?? "").Trim().Split('.');
        if (parts.Length != 4 || parts[0] != Prefix) return "확인 머리글 형식이 아닙니다";
        if (!long.TryParse(parts[1], out var unix)) return "시각 값이 잘못됐습니다";
        // Clamping keeps FromUnixTimeSeconds from throwing on huge values, and any clamped time
        // then fails the skew check.
        var when = DateTimeOffset.FromUnixTimeSeconds(Math.Clamp(unix, 0, 253402300799L)).UtcDateTime;
        if (Math.Abs((nowUtc - when).TotalSeconds) > MaxSkewSeconds) return "시각이 5분 넘게 다릅니다 (PC 시계를 확인하세요)";
        if (parts[2].Length is < 16 or > 64) return "1회용 값이 잘못됐습니다";
        byte[] sig;
        try { sig = ActionSigning.FromB64Url(parts[3]); } catch (FormatException) { return "서명 형식이 잘못됐습니다"; }
        var message = Encoding.UTF8.GetBytes(Message(purpose, host, unix, parts[2]));
        var ok = false;
        foreach (var k in vendorKeys)
        {
            try
            {
                using var ec = ECDsa.Create();
                ec.ImportSubjectPublicKeyInfo(k, out _);
                if (ec.VerifyData(message, sig, HashAlgorithmName.SHA256,
                        DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                {
                    ok = true;
                    break;
                }
            }
            catch (CryptographicException)
            {
                continue;
            }
        }
        if (!ok) return "공급자 서명 키로 서명되지 않았습니다";
        // The nonce is recorded only after a signature verifies, so unsigned headers cannot fill
        // the book or use up a real nonce.
        if (!nonces.Use(parts[2], nowUtc)) return "이미 쓴 확인 값입니다";
        return null;
    }
}

// 재전송용 1회용 값 보관소 — 같은 값을 두 번 보면 막아요
public sealed class NonceBook
{
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, DateTime> _seen = new();

    public bool Use(string nonce, DateTime nowUtc)
    {
        // Pruning starts only above 2000 entries. Ten minutes outlasts the ±5 minute window, so a
        // dropped nonce's header is already too old to pass.
        if (_seen.Count > 2000)
            foreach (var k in _seen)
                if ((nowUtc - k.Value).TotalMinutes > 10) _seen.TryRemove(k.Key, out _);
        return _seen.TryAdd(nonce, nowUtc);
    }
}

// PC가 클라우드로 올리는 서명 결과
public sealed record SignResult(string Id, string License, string Problem = "");
