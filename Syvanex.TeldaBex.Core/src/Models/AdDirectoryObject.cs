namespace Syvanex.TeldaBex.Core.Models;

/// <summary>
/// Represents one AD identity as the directory holds it: its Sid, Class, UserPrincipalName,
/// SamAccountName, Enabled state and, where present, DnsHostName and Mail.
/// </summary>
public sealed record AdDirectoryObject(
    string Sid,
    AdDirectoryObjectClass Class,
    string UserPrincipalName,
    string SamAccountName,
    bool Enabled,
    string? DnsHostName = null,
    string? Mail = null);
