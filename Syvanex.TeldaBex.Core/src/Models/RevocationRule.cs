/*
 * Stores one automatic revocation rule: a type string, optional JSON configuration read according
 * to that type, the action to take, an enabled flag and its run history.
 */
namespace Syvanex.TeldaBex.Core.Models;

/// <summary>
/// A rule that automatically revokes certificates when specific conditions are met.
/// Configuration is stored as JSON whose schema varies by RuleType.
/// </summary>
public sealed class RevocationRule
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public required string RuleType { get; set; }
    public string Description { get; set; } = string.Empty;
    public string? ConfigJson { get; set; }
    /// <summary>
    /// No initializer, so Action starts at the enum's zero value until set.
    /// </summary>
    public RevocationAction Action { get; set; }
    public bool IsEnabled { get; set; } = true;
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public ICollection<RevocationRuleRun> Runs { get; init; } = [];
}
