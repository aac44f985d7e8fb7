/*
 * Defines the two exceptions the LoadMaster client raises: an authentication failure with a fixed
 * default message, and a STAT failure that keeps the reply's status apart from its message.
 */
using Microsoft.AspNetCore.DataProtection;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Services.Deployment.Kemp;

/// <summary>
/// A 401 from the LoadMaster — bad or locked credentials — surfaced as its own type
/// so callers can report it separately from other API failures.
/// </summary>
public sealed class KempAuthException(string message = "Authentication to the LoadMaster failed (HTTP 401).") : Exception(message);

/// <summary>
/// A non-"200 OK" STAT reply from the LoadMaster, with the LoadMaster's own message.
/// </summary>
public sealed class KempApiException(string stat, string message) : Exception(message)
{
    /// <summary>
    /// Holds the STAT value as received, so callers can inspect it without parsing Message.
    /// </summary>
    public string Stat { get; } = stat;
}
