/*
 * Records carried between a push campaign and its transports: the remote login, one host's
 * preflight outcome, and the MSI with its configuration XML.
 */
using System;
using System.Text;


namespace Syvanex.TeldaBex.Core.Services.AgentRollout;

/// <summary>The credential used to reach the remote machine. Never logged.</summary>
public sealed record AgentPushCredential(string Username, string Password)
{
    /// <summary>
    /// The record's ToString builds its text through PrintMembers. Replacing it puts a fixed mask
    /// in place of the password in any text built from the credential, while the username still
    /// appears.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("Username = ");
        builder.Append(Username);
        builder.Append(", Password = ***");
        // Returning true tells ToString that members were written, so it adds a space before the
        // closing brace, giving "AgentPushCredential { Username = x, Password = *** }".
        return true;
    }
}

/// <summary>
/// The result of <see cref="IAgentPushTransport.PreflightAsync"/> against a remote machine.
/// </summary>
/// <param name="Host">The host the preflight was run against.</param>
/// <param name="Status">What was found.</param>
/// <param name="InstalledVersion">The installed agent&apos;s version, when one was found (for example &quot;1.3.0&quot;). Null otherwise.</param>
/// <param name="OperatingSystem">The remote operating system caption, when it could be read.</param>
/// <param name="Detail">A human-readable summary suitable for the campaign&apos;s preflight step.</param>
/// <param name="Diagnosis">
/// Why the condition in <paramref name="Status"/> holds, and what to do about it.
/// </param>
public sealed record PushPreflight(
    string Host,
    PushPreflightStatus Status,
    string? InstalledVersion = null,
    string? OperatingSystem = null,
    string? Detail = null,
    string? Diagnosis = null);

/// <summary>
/// The MSI to deploy and its configuration, handed to the transport.
/// </summary>
/// <param name="MsiFileName">The file name to write the MSI under.</param>
/// <param name="MsiBytes">The complete MSI.</param>
/// <param name="ConfigFileName">The file name of the configuration.</param>
/// <param name="ConfigXml">The configuration XML.</param>
public sealed record AgentPushPayload(
    string MsiFileName,
    byte[] MsiBytes,
    string ConfigFileName,
    string ConfigXml);
