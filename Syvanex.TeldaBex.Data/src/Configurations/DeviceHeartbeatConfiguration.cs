/*
 * Maps heartbeat rows to the DeviceHeartbeats table, with each row tied to one device and indexes
 * on the device and on the time the heartbeat was received.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Data.Configurations;

internal sealed class DeviceHeartbeatConfiguration : IEntityTypeConfiguration<DeviceHeartbeat>
{
    public void Configure(EntityTypeBuilder<DeviceHeartbeat> b)
    {
        b.ToTable("DeviceHeartbeats");
        b.HasKey(e => e.Id);
        b.Property(e => e.AgentVersion).HasMaxLength(50);
        b.Property(e => e.IpAddress).HasMaxLength(100);

        // Heartbeats belong to their device, so deleting a device also deletes all of its
        // heartbeats.
        b.HasOne(e => e.Device)
            .WithMany(d => d.Heartbeats)
            .HasForeignKey(e => e.DeviceId)
            .OnDelete(DeleteBehavior.Cascade);

        b.HasIndex(e => e.DeviceId);
        b.HasIndex(e => e.ReceivedAt);
    }
}
