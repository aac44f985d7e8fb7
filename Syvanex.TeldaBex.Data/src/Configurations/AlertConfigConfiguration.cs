/*
 * Maps alert settings with event type and severity stored as enum names in text columns of
 * unbounded length.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Data.Configurations;

internal sealed class AlertConfigConfiguration : IEntityTypeConfiguration<AlertConfig>
{
    public void Configure(EntityTypeBuilder<AlertConfig> b)
    {
        b.ToTable("AlertConfigs");
        b.HasKey(e => e.Id);

        b.Property(e => e.EventType).HasConversion<string>();
        b.Property(e => e.Severity).HasConversion<string>();

        // Only one row may exist for each event type and severity pair, and saving a duplicate
        // fails.
        b.HasIndex(e => new { e.EventType, e.Severity }).IsUnique();
        b.HasIndex(e => e.IsEnabled);
    }
}
