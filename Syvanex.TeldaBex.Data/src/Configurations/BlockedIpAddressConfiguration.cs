/*
 * Maps blocked addresses to BlockedIpAddresses with required address and reason text, database
 * defaults for the manual flag and attempt count, and indexes on address and expiry.
 */
using Syvanex.TeldaBex.Core.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Syvanex.TeldaBex.Data.Configurations;

internal sealed class BlockedIpAddressConfiguration : IEntityTypeConfiguration<BlockedIpAddress>
{
    public void Configure(EntityTypeBuilder<BlockedIpAddress> builder)
    {
        builder.ToTable("BlockedIpAddresses");
        builder.HasKey(e => e.Id);
        // 45 characters holds the longest textual IPv6 form, which is an IPv4-mapped address
        // written out in full.
        builder.Property(e => e.IpAddress).HasMaxLength(45).IsRequired();
        builder.Property(e => e.Reason).HasMaxLength(500).IsRequired();
        builder.Property(e => e.LastUsernameTried).HasMaxLength(256);
        builder.Property(e => e.CreatedBy).HasMaxLength(256);
        builder.Property(e => e.IsManual).HasDefaultValue(false);
        builder.Property(e => e.FailedAttempts).HasDefaultValue(0);
        // Not unique, so one address may have several rows.
        builder.HasIndex(e => e.IpAddress);
        builder.HasIndex(e => e.ExpiresAt);
    }
}
