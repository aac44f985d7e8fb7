/*
 * Maps installed licence records to LicenseRecords with required, length-capped key, licensee name
 * and e-mail columns, plus indexes on IsActive and InstalledAt.
 */
using Syvanex.TeldaBex.Core.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Syvanex.TeldaBex.Data.Configurations;

internal sealed class LicenseRecordConfiguration : IEntityTypeConfiguration<LicenseRecord>
{
    public void Configure(EntityTypeBuilder<LicenseRecord> b)
    {
        b.ToTable("LicenseRecords");
        b.HasKey(e => e.Id);

        b.Property(e => e.RawKey).IsRequired().HasMaxLength(4000);
        b.Property(e => e.LicensedTo).IsRequired().HasMaxLength(500);
        b.Property(e => e.LicenseeEmail).IsRequired().HasMaxLength(320);

        // This index is not unique, so the database itself allows several active records at once.
        b.HasIndex(e => e.IsActive);
        b.HasIndex(e => e.InstalledAt);
    }
}
