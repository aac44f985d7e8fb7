/*
 * Maps administrator passkeys with a required credential id and public key of unlimited length and
 * a label of up to 200 characters.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Data.Configurations;

internal sealed class AdminUserPasskeyConfiguration : IEntityTypeConfiguration<AdminUserPasskey>
{
    public void Configure(EntityTypeBuilder<AdminUserPasskey> b)
    {
        b.ToTable("AdminUserPasskeys");
        b.HasKey(e => e.Id);

        b.Property(e => e.CredentialId).IsRequired();
        b.Property(e => e.PublicKeyCbor).IsRequired();
        b.Property(e => e.DeviceLabel).HasMaxLength(200);

        // Each credential id can be stored only once across all accounts, and deleting an account
        // deletes its passkeys.
        b.HasIndex(e => e.CredentialId).IsUnique();
        b.HasIndex(e => e.AdminUserId);

        b.HasOne<AdminUser>().WithMany()
            .HasForeignKey(e => e.AdminUserId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
