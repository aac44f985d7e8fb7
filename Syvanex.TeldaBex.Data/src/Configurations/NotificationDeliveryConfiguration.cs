/*
 * Maps per-channel notification deliveries to a recipient, storing channel and status by enum name
 * and the last error up to 2000 characters.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Data.Configurations;

internal sealed class NotificationDeliveryConfiguration : IEntityTypeConfiguration<NotificationDelivery>
{
    public void Configure(EntityTypeBuilder<NotificationDelivery> b)
    {
        b.ToTable("NotificationDeliveries");
        b.HasKey(e => e.Id);

        b.Property(e => e.Channel).HasConversion<string>();
        b.Property(e => e.Status).HasConversion<string>();
        b.Property(e => e.Recipient).IsRequired().HasMaxLength(500);
        b.Property(e => e.LastError).HasMaxLength(2000);

        // Status leads this index, so rows of one status, ordered or bounded by NextAttemptAt, are
        // read as a single range.
        b.HasIndex(e => new { e.Status, e.NextAttemptAt });
        b.HasIndex(e => e.NotificationId);
        b.HasIndex(e => e.CreatedAt);
    }
}
