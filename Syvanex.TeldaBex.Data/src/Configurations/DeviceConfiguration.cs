/*
 * Maps devices to the Devices table: text columns get length caps, enums are stored as their
 * names, and each device can point to a group that survives the group's deletion. Single-column
 * indexes cover the fields used to find or filter devices. EF Core calls Configure once while it
 * builds the model.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Data.Configurations;

internal sealed class DeviceConfiguration : IEntityTypeConfiguration<Device>
{
    public void Configure(EntityTypeBuilder<Device> b)
    {
        b.ToTable("Devices");
        b.HasKey(e => e.Id);

        b.Property(e => e.Fqdn).IsRequired().HasMaxLength(500);
        b.Property(e => e.Platform).HasMaxLength(50);
        b.Property(e => e.OsVersion).HasMaxLength(200);
        b.Property(e => e.HardwareUuid).HasMaxLength(200);
        b.Property(e => e.Domain).HasMaxLength(500);
        b.Property(e => e.GroupAssignmentMode).HasConversion<string>();
        // The column gets Claimed as its database default, and the stored enum names are capped
        // at 20 characters.
        b.Property(e => e.IdentityAssurance).HasDefaultValue(IdentityAssurance.Claimed).HasConversion<string>().HasMaxLength(20);
        b.Property(e => e.AdSecurityIdentifier).HasMaxLength(64);

        // When a group is deleted, its devices are not deleted; their GroupId is set to null
        // instead.
        b.HasOne(e => e.Group)
            .WithMany(g => g.Devices)
            .HasForeignKey(e => e.GroupId)
            .OnDelete(DeleteBehavior.SetNull)
            .IsRequired(false);

        b.HasIndex(e => e.Fqdn);
        b.HasIndex(e => e.HardwareUuid);
        b.HasIndex(e => e.IsActive);
        b.HasIndex(e => e.LastHeartbeatAt);
        b.HasIndex(e => e.GroupId);
        b.HasIndex(e => e.GroupAssignmentMode);
        b.HasIndex(e => e.Domain);
    }
}
