/*
 * Maps audit entries to the AuditLog table with a required event type and description, and indexes
 * for filtering by event, actor, resource and time.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Data.Configurations;

internal sealed class AuditLogEntryConfiguration : IEntityTypeConfiguration<AuditLogEntry>
{
    public void Configure(EntityTypeBuilder<AuditLogEntry> b)
    {
        b.ToTable("AuditLog");
        b.HasKey(e => e.Id);

        b.Property(e => e.EventType).IsRequired().HasMaxLength(200);
        b.Property(e => e.ActorIdentity).HasMaxLength(500);
        b.Property(e => e.ActorIpAddress).HasMaxLength(100);
        b.Property(e => e.ResourceType).HasMaxLength(100);
        b.Property(e => e.Description).IsRequired().HasMaxLength(2000);

        b.HasIndex(e => e.EventType);
        b.HasIndex(e => e.ActorIdentity);
        b.HasIndex(e => e.ResourceId);
        b.HasIndex(e => e.OccurredAt);
        // Queries on resource type alone, or on type with id, can use this index, while the single
        // ResourceId index serves lookups by id without a type.
        b.HasIndex(e => new { e.ResourceType, e.ResourceId });
    }
}
