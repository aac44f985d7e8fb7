/*
 * Maps revocation rules to RevocationRules, with a required RuleType and Action stored as its enum
 * name.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Data.Configurations;

internal sealed class RevocationRuleConfiguration : IEntityTypeConfiguration<RevocationRule>
{
    public void Configure(EntityTypeBuilder<RevocationRule> b)
    {
        b.ToTable("RevocationRules");
        b.HasKey(e => e.Id);

        b.Property(e => e.RuleType).IsRequired().HasMaxLength(100);
        b.Property(e => e.Description).HasMaxLength(500);
        b.Property(e => e.Action).HasConversion<string>();

        // Because this index is unique, only one rule can exist for each RuleType value, and
        // saving a second rule with the same type fails.
        b.HasIndex(e => e.RuleType).IsUnique();
        b.HasIndex(e => e.IsEnabled);
    }
}
