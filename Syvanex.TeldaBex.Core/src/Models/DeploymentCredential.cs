/*
 * Holds one named, typed credential whose JSON fields are merged over each bound target's own
 * settings at deploy time. Targets point at it by identifier instead of copying its secrets.
 */
namespace Syvanex.TeldaBex.Core.Models;

/// <summary>
/// A central, reusable credential record that multiple <see cref="DeploymentTarget"/> rows can
/// reference via <see cref="DeploymentTarget.CredentialId"/>. Holds a type tag and a JSON blob
/// of credential fields (e.g. an API token for a cloud certificate store, or a Windows-store
/// username for a WinRM target). When a target has a non-null <c>CredentialId</c>, the deploy
/// step merges the credential's config over the target's own <c>ConfigJson</c> so the credential
/// can be rotated in one place without touching every target that uses it.
/// </summary>
public sealed class DeploymentCredential
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public required string Name { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// No initializer, so CredentialType starts at the enum's zero value; Description is optional
    /// and may stay null.
    /// </summary>
    public DeploymentCredentialType CredentialType { get; set; }

    /// <summary>
    /// Type-specific credential fields (e.g. <c>{"apiToken":"...","environment":"production"}</c>
    /// for a cloud API-token store, <c>{"username":"administrator","password":"...","domain":"CORP"}</c>
    /// for a Windows certificate store) have <c>{{ARG:...}}</c> env-ref-sealed secrets; <b>Audit
    /// <c>RedactionScopes.Secret</c></b>. Do not parse in an audit-adjacent buffered path without
    /// the disk-spill rule, same as <see cref="DeploymentTarget.ConfigJson"/>.
    /// Merged over <see cref="DeploymentTarget.ConfigJson"/> by <see cref="DeploymentCredentialService.MergeConfigWithCredentialAsync"/>.
    /// </summary>
    public required string ConfigJson { get; set; }

    /// <summary>
    /// Both timestamps read the clock at construction. Only UpdatedAt can change, so it records the
    /// last edit only if the code that rotates the credential refreshes it.
    /// </summary>
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
