/*
 * Maps AcmeAccount to the AcmeAccounts table. Id is the key, Name, ContactEmail and DirectoryUrl
 * are required, and the other string columns have length limits.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Data.Configurations;

internal sealed class AcmeAccountConfiguration : IEntityTypeConfiguration<AcmeAccount>
{
    public void Configure(EntityTypeBuilder<AcmeAccount> b)
    {
        b.ToTable("AcmeAccounts");
        b.HasKey(e => e.Id);

        b.Property(e => e.Name).IsRequired().HasMaxLength(200);
        b.Property(e => e.ContactEmail).IsRequired().HasMaxLength(500);
        b.Property(e => e.DirectoryUrl).IsRequired().HasMaxLength(500);
        b.Property(e => e.AccountUrl).HasMaxLength(1000);
        // The encrypted account key PEM is stored as uncapped text, so its length is never checked
        // on save.
        b.Property(e => e.EncryptedAccountKeyPem).HasColumnType("text");
        b.Property(e => e.TermsOfServiceUrl).HasMaxLength(1000);

        b.HasIndex(e => e.IsActive);
        // Both indexes are non-unique, so two accounts may share a contact email or both be
        // active.
        b.HasIndex(e => e.ContactEmail);
    }
}
