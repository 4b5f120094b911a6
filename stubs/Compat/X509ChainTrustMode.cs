// net48 stand-in for X509ChainTrustMode and X509ChainPolicy.TrustMode / CustomTrustStore (.NET 5): custom root trust on net48's chain engine.
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;

namespace System.Security.Cryptography.X509Certificates
{
    public enum X509ChainTrustMode
    {
        System = 0,
        CustomRootTrust = 1,
    }
}

// In namespace System so that the extensions are in scope wherever the implicit usings are.
namespace System
{
    /// <summary>
    /// net48's X509Chain cannot take a custom root store, so CustomRootTrust is built from what it has: the custom roots
    /// go into ExtraStore (CustomTrustStore is that collection), and AllowUnknownCertificateAuthority lets a chain end in
    /// one of them although the system does not trust it. Signatures, validity, usage (ApplicationPolicy) and the rest of
    /// the policy are still checked by Build (Mono's chain engine ignores ApplicationPolicy). Build then accepts any untrusted root, so the caller must also check that
    /// the chain's last element is one of the custom roots, as RemoteClient.ChainsTo does (byte-for-byte against the CA).
    /// </summary>
    public static class X509ChainPolicyCompat
    {
        private static readonly ConditionalWeakTable<X509ChainPolicy, StrongBox<X509ChainTrustMode>> Modes = new();

        extension(X509ChainPolicy policy)
        {
            public X509ChainTrustMode TrustMode
            {
                get => Modes.TryGetValue(policy, out var mode) ? mode.Value : X509ChainTrustMode.System;
                set
                {
                    if (value is not (X509ChainTrustMode.System or X509ChainTrustMode.CustomRootTrust))
                        throw new ArgumentException("The value is not a valid X509ChainTrustMode.", nameof(value));
                    Modes.Remove(policy);
                    Modes.Add(policy, new StrongBox<X509ChainTrustMode>(value));
                    if (value == X509ChainTrustMode.CustomRootTrust)
                        policy.VerificationFlags |= X509VerificationFlags.AllowUnknownCertificateAuthority;
                    else
                        policy.VerificationFlags &= ~X509VerificationFlags.AllowUnknownCertificateAuthority;
                }
            }

            /// <summary>The roots trusted under CustomRootTrust (on net48 this is the policy's ExtraStore).</summary>
            public X509Certificate2Collection CustomTrustStore => policy.ExtraStore;
        }
    }
}
