/*
 * Maps agent rollout jobs to AgentRolloutJobs, storing Mode and Status as enum names of up to 20
 * characters and requiring an actor identity.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Data.Configurations;

internal sealed class AgentRolloutJobConfiguration : IEntityTypeConfiguration<AgentRolloutJob>
{
    public void Configure(EntityTypeBuilder<AgentRolloutJob> b)
    {
        b.ToTable("AgentRolloutJobs");
        b.HasKey(e => e.Id);

        b.Property(e => e.Mode).HasConversion<string>().HasMaxLength(20);
        b.Property(e => e.Status).HasConversion<string>().HasMaxLength(20);
        b.Property(e => e.ActorIdentity).IsRequired().HasMaxLength(256);
        b.Property(e => e.InstallTokenPrefix).HasMaxLength(20);

        // Jobs are indexed on Status and on CreatedAt, separately.
        b.HasIndex(e => e.Status);
        b.HasIndex(e => e.CreatedAt);
    }
}
