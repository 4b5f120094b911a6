namespace Zennerix.Core.Remote;

/// <summary>
/// Code echoes the token's single-use code; CsrBase64 carries the signing request.
/// </summary>
public sealed record EnrollRequest(string Code, string CsrBase64, string MachineName, string AgentVersion);
