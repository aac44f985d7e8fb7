/*
 * Maps rule runs to RevocationRuleRuns, with each run belonging to one revocation rule and its
 * error text capped at 2000 characters.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Data.Configurations;

internal sealed class RevocationRuleRunConfiguration : IEntityTypeConfiguration<RevocationRuleRun>
{
    public void Configure(EntityTypeBuilder<RevocationRuleRun> b)
    {
        b.ToTable("RevocationRuleRuns");
        b.HasKey(e => e.Id);

        b.Property(e => e.ErrorMessage).HasMaxLength(2000);

        // When a rule is deleted, all of its runs are deleted too; the rule and the start time
        // each get their own index.
        b.HasOne(e => e.RevocationRule)
            .WithMany(r => r.Runs)
            .HasForeignKey(e => e.RevocationRuleId)
            .OnDelete(DeleteBehavior.Cascade);

        b.HasIndex(e => e.RevocationRuleId);
        b.HasIndex(e => e.StartedAt);
    }
}
