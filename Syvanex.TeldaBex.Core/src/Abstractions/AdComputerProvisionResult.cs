namespace Syvanex.TeldaBex.Core.Abstractions;

/// <summary>
/// Outcome of <see cref="IActiveDirectoryProvisioner"/>.PreCreateComputerAsync — the
/// created computer object's NT identity anchors (SID and DN) and its sAMAccountName.
/// </summary>
public sealed record AdComputerProvisionResult(
    string ObjectSid,
    string DistinguishedName,
    string SamAccountName,
    string? UserPrincipalName = null,
    // Set when pre-create succeeded but a downstream group-membership add failed.
    string? GroupAddError = null);
