namespace Zennerix.Core.Licensing;

// 발급자 공개 키. 각 줄은 Remote.ActionSigning.ParseKeyLine이 읽는 MTRK1 형식이다.
public static class VendorKeys
{
    public static readonly string[] Lines =
    {
        "MTRK1.TWFpbnRvcmEtVmVuZG9y.MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE0EqAmRntdh1py0K71JmZwkwMnblApJztgO0YHbUUgOtyj5wyETxHMg1QrNfW26WFtuWdnyKn0e5bSn01Yi7nRQ",
        "MTRK1.TWFpbnRvcmEtVmVuZG9y.MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEhfep41LbSUVxogDUZ47y1ABKVhfpH-NJ99LfDTynt7-6nDBk4HN5-KV6qNerM-bJ6sTGCl0eNgL2qOHmX9hPLg",
    };

    /// <summary>
    /// Rebuilt on every read. Lines for which ParseKeyLine returns null are dropped without error,
    /// so a malformed line only shrinks the set.
    /// </summary>
    public static IReadOnlyList<byte[]> All =>
        Lines.Select(Remote.ActionSigning.ParseKeyLine).Where(x => x is not null)
             .Select(x => x!.Value.Item2).ToList();

    // 갱신서 서명용 공개 키.
    public static readonly string[] RenewalLines =
    {
        "MTRK1.TWFpbnRvcmEtUmVuZXdhbA.MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEXzp-gKt___GqnnoOQF9Cbv-8bw8gRg_eniJGyLhFvtln0P52-2l5vqMicscKC5lL4W6NKh8P-HH_dfOihhWKqA",
    };

    // 발급자 키(Lines)에 갱신서 서명 키(RenewalLines)를 더한 집합.
    public static IReadOnlyList<byte[]> ForRenewal => Lines.Concat(RenewalLines)
        .Select(Remote.ActionSigning.ParseKeyLine).Where(x => x is not null)
        .Select(x => x!.Value.Item2).ToList();
}
