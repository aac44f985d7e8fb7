/*
 * Maps DnsProviderRecord to the DnsProviderRecords table for Entity Framework Core. Id is the key,
 * Name and ProviderType are required, and each DNS service has its own group of optional columns
 * that stay NULL for records of another provider type.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Data.Configurations;

internal sealed class DnsProviderRecordConfiguration : IEntityTypeConfiguration<DnsProviderRecord>
{
    public void Configure(EntityTypeBuilder<DnsProviderRecord> b)
    {
        b.ToTable("DnsProviderRecords");
        b.HasKey(e => e.Id);

        b.Property(e => e.Name).IsRequired().HasMaxLength(200);
        b.Property(e => e.ProviderType).IsRequired().HasMaxLength(50);

        // Tokens and secrets use unbounded text, while identifiers, regions and zone names carry
        // length limits. A long credential therefore never fails a length check on save, but an
        // oversized identifier does.
        b.Property(e => e.CloudflareApiToken).HasColumnType("text");
        b.Property(e => e.CloudflareZoneId).HasMaxLength(100);

        b.Property(e => e.Route53AccessKeyId).HasMaxLength(200);
        b.Property(e => e.Route53SecretAccessKey).HasColumnType("text");
        b.Property(e => e.Route53Region).HasMaxLength(50);
        b.Property(e => e.Route53HostedZoneId).HasMaxLength(100);

        b.Property(e => e.AzureTenantId).HasMaxLength(100);
        b.Property(e => e.AzureClientId).HasMaxLength(100);
        b.Property(e => e.AzureClientSecret).HasColumnType("text");
        b.Property(e => e.AzureSubscriptionId).HasMaxLength(100);
        b.Property(e => e.AzureResourceGroup).HasMaxLength(200);
        b.Property(e => e.AzureZoneName).HasMaxLength(500);

        // The index on IsActive is non-unique, so several records may be active at once.
        b.HasIndex(e => e.IsActive);
    }
}
