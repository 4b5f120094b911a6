namespace Zennerix.Core.Updates;
using System.Security.Cryptography;
public sealed class ReleaseApprovalLab
{
 private readonly byte[] pin;
 public sealed record Decision(bool Approved,string Reason);
 /// <summary>
 /// 64 hex characters decode to 32 bytes, the length of a SHA-256 key hash.
 /// </summary>
 public ReleaseApprovalLab(string trustedKeyId){if(trustedKeyId==null||trustedKeyId.Length!=64)throw new ArgumentException("Invalid trust pin");pin=Convert.FromHexString(trustedKeyId);}
 public Decision Evaluate(string root,byte[] manifest,byte[] signature,byte[] suppliedSpki,
 string expectedVersion,Action<Decision> audit)
{
 ArgumentNullException.ThrowIfNull(audit);
 Decision decision;
 try
 {
 // Empty keys and keys over 1024 bytes are rejected before hashing.
 if(suppliedSpki==null||suppliedSpki.Length is>1024 or 0||
 !CryptographicOperations.FixedTimeEquals(pin,SHA256.HashData(suppliedSpki)))
 decision=new(false,"UNTRUSTED_KEY");
 else if(manifest==null||signature==null||signature.Length==0)
 decision=new(false,"MISSING_SIGNATURE_OR_MANIFEST");
 else
 {
 var spki=suppliedSpki.ToArray();var trustedManifest=manifest.ToArray();var trustedSignature=signature.ToArray();
 // The pin is checked again on the copy, so the verified key bytes are exactly the ones that were
 // hashed.
 if(!CryptographicOperations.FixedTimeEquals(pin,SHA256.HashData(spki)))
 decision=new(false,"UNTRUSTED_KEY");
 else if(!ReleaseSignatureLab.Verify(trustedManifest,trustedSignature,spki))
 decision=new(false,"INVALID_SIGNATURE");
 else if(!ReleasePackageLab.Verify(root,trustedManifest,trustedSignature,spki,
 expectedVersion))
 decision=new(false,"INVALID_PACKAGE");
 else
 decision=new(true,"VERIFIED_LAB_ONLY");
 }
 }
 catch(Exception)
 {
 // Any exception becomes a denial, never an approval.
 decision=new(false,"VERIFICATION_ERROR");
 }
 try
 {
 audit(decision);
 }
 catch(Exception)
 {
 // If auditing fails, the result is a denial, even over an approval.
 return new(false,"AUDIT_FAILED");
 }
 return decision;
}
}
