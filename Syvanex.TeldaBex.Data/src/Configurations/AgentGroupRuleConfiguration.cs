/*
 * Maps group matching rules to AgentGroupRules. It stores the three enum-typed settings as their
 * member names in required text columns and links each rule to its group.
 */
using Syvanex.TeldaBex.Core.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Syvanex.TeldaBex.Data.Configurations;

internal sealed class AgentGroupRuleConfiguration : IEntityTypeConfiguration<AgentGroupRule>
{
    public void Configure(EntityTypeBuilder<AgentGroupRule> b)
    {
        b.ToTable("AgentGroupRules");
        b.HasKey(e => e.Id);

        b.Property(e => e.Field).HasConversion<string>().IsRequired();
        b.Property(e => e.Operator).HasConversion<string>().IsRequired();
        b.Property(e => e.CombineWith).HasConversion<string>().IsRequired();
        b.Property(e => e.Value).IsRequired().HasMaxLength(500);

        // With cascade, deleting a group also deletes its rules, so no rule is left pointing at a
        // missing GroupId.
        b.HasOne(e => e.Group)
         .WithMany(g => g.Rules)
         .HasForeignKey(e => e.GroupId)
         .OnDelete(DeleteBehavior.Cascade);

        b.HasIndex(e => e.GroupId);
        // This index covers all rules, not each group on its own.
        b.HasIndex(e => e.SortOrder);
    }
}
