/*
 * Maps portal certificate signing requests to PortalCsrRequests. Owner, CSR PEM and encrypted key
 * are NOT NULL, and there are indexes on owner, status and creation time.
 */
using Syvanex.TeldaBex.Core.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Syvanex.TeldaBex.Data.Configurations;

internal sealed class PortalCsrRequestConfiguration : IEntityTypeConfiguration<PortalCsrRequest>
{
    public void Configure(EntityTypeBuilder<PortalCsrRequest> b)
    {
        b.ToTable("PortalCsrRequests");
        b.HasKey(e => e.Id);

        b.Property(e => e.OwnerUsername).IsRequired().HasMaxLength(200);
        b.Property(e => e.CsrPem).IsRequired();
        b.Property(e => e.EncryptedPrivateKeyBase64).IsRequired();
        b.Property(e => e.SubjectJson).HasMaxLength(2000);
        // Status is stored as the enum member's name, up to 50 characters. Renaming a member
        // leaves existing rows holding a name that no longer converts back.
        b.Property(e => e.Status).HasConversion<string>().HasMaxLength(50);

        b.HasIndex(e => e.OwnerUsername);
        b.HasIndex(e => e.Status);
        b.HasIndex(e => e.CreatedAt);
    }
}
