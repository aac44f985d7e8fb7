/*
 * Immutable records report a backup or restore outcome and describe the manifest kept at an
 * archive's root.
 */
namespace Syvanex.TeldaBex.Web.Infrastructure;

/// <summary>Result of a successful site configuration backup.</summary>
public sealed record BackupResult(
    string FilePath,
    string SuggestedFileName,
    int CaKeyCount,
    int SkippedKeyCount);

/// <summary>Result of a successful site configuration restore.</summary>
public sealed record RestoreResult(
    int CaKeyCount,
    int SkippedKeyCount,
    string SiteId);

/// <summary>Manifest written to the root of a backup archive.</summary>
public sealed record BackupManifest
{
    /// <summary>
    /// Defaults to 1 when an initializer leaves it unset.
    /// </summary>
    public int Version { get; init; } = 1;
    /// <summary>
    /// Each required member must be set in the object initializer, or the code will not compile.
    /// </summary>
    public required DateTime CreatedAtUtc { get; init; }
    public required string ProductVersion { get; init; }
    public required string SiteId { get; init; }
    public required string ServerUrl { get; init; }
    public required string DatabaseName { get; init; }
    /// <summary>
    /// Set separately; nothing here keeps it equal to ExportedKeyReferences.Count.
    /// </summary>
    public int CaKeyCount { get; init; }
    /// <summary>
    /// Both reference lists start empty when not set.
    /// </summary>
    public List<string> ExportedKeyReferences { get; init; } = [];
    public List<string> SkippedKeyReferences { get; init; } = [];
}
