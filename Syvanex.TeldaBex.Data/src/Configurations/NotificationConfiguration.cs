/*
 * Maps notifications with a required title and message, event type and severity stored by enum
 * name, and separate indexes for read state, creation time and severity.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Data.Configurations;

internal sealed class NotificationConfiguration : IEntityTypeConfiguration<Notification>
{
    public void Configure(EntityTypeBuilder<Notification> b)
    {
        b.ToTable("Notifications");
        b.HasKey(e => e.Id);

        b.Property(e => e.Title).IsRequired().HasMaxLength(500);
        b.Property(e => e.Message).IsRequired().HasMaxLength(2000);
        b.Property(e => e.RelatedResourceType).HasMaxLength(100);
        // Renaming an EventType or Severity member leaves stored rows with names that no longer
        // parse.
        b.Property(e => e.EventType).HasConversion<string>();
        b.Property(e => e.Severity).HasConversion<string>();

        b.HasIndex(e => e.IsRead);
        b.HasIndex(e => e.CreatedAt);
        b.HasIndex(e => e.Severity);
    }
}
