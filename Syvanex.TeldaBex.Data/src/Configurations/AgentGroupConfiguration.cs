/*
 * Maps agent groups to AgentGroups, caps the name, description and MacProfile text columns, and
 * indexes groups by name and by priority.
 */
using Syvanex.TeldaBex.Core.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Syvanex.TeldaBex.Data.Configurations;

internal sealed class AgentGroupConfiguration : IEntityTypeConfiguration<AgentGroup>
{
    public void Configure(EntityTypeBuilder<AgentGroup> b)
    {
        b.ToTable("AgentGroups");
        b.HasKey(e => e.Id);

        b.Property(e => e.Name).IsRequired().HasMaxLength(200);
        b.Property(e => e.Description).HasMaxLength(1000);

        b.Property(e => e.MacProfileSsid).HasMaxLength(64);
        b.Property(e => e.MacProfileEncryptionType).HasMaxLength(16);
        b.Property(e => e.MacProfileTrustedServerNames).HasMaxLength(512);
        b.Property(e => e.MacProfileExtraCaIds).HasMaxLength(1024);
        b.Property(e => e.MacProfileAuthMode).HasMaxLength(32);

        // Unique, so saving a second group with an existing name fails with a database error at
        // SaveChanges. Equal Priority values are still allowed.
        b.HasIndex(e => e.Name).IsUnique();
        b.HasIndex(e => e.Priority);
    }
}
