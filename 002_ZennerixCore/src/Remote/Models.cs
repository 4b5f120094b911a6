using Zennerix.Core.Incidents;
using System.Security.Cryptography;
using System.Text;

namespace Zennerix.Core.Remote;

/// <summary>One reported operational issue.</summary>
public sealed record IssueItem(string Area, string Item, string Status, string Value);

/// <summary>
/// Count of pending actions; zero means none are waiting.
/// </summary>
public sealed record PendingInfo(int Actions);
/// <summary>
/// ActionId ties the response to the action it answers.
/// </summary>
public sealed record SignSubmit(string ActionId, string Response);

/// <summary>Admin's outbound message: <paramref name="Id"/> is the
/// content hash of (time,title,text).</summary>
public sealed record AlertItem(
    string Id, DateTime Time, string Title, string Text, string Severity)
{
    /// <summary>Natural id = content hash of (time,title,text), with the
    /// time taken to the minute.</summary>
    public static string MakeId(DateTime time, string title, string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            $"{time:yyyy-MM-ddTHH:mm}\n{title}\n{text}")), 0, 16).ToLowerInvariant();
}

/// <summary>
/// Only the first three members are required. Signers, server URLs, fix stats and settings default
/// to null when not supplied, so readers must check them for null before use.
/// </summary>
public sealed record HeartbeatResponse(
    DateTime ServerTime, DateTime? AlertsAcceptedUntil, List<string> Actions,
    List<SignerKey>? Signers = null, List<string>? ServerUrls = null,
    List<FixStat>? FleetFixStats = null,
    SettingsProposal? Settings = null);
/// <summary>Proposal for a fleet settings change.</summary>
public sealed record SettingsProposal(string Id, string Preset, string By, DateTime CreatedUtc);
