/*
 * Stores a named PowerShell script with its text and an optional description. Version starts at 1,
 * and creation and update times are stamped in UTC.
 */
namespace Syvanex.TeldaBex.Core.Models;

public sealed class PowerShellScript
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public required string Name { get; set; }
    public string Description { get; set; } = string.Empty;
    public required string ScriptContent { get; set; }

    public int Version { get; set; } = 1;

    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public string? CreatedBy { get; set; }
}
