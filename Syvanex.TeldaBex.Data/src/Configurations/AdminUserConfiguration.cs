/*
 * Maps administrator accounts with a unique username, a required password hash, defaults for role
 * and sign-in source, and an optional link to a single sign-on provider.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Data.Configurations;

internal sealed class AdminUserConfiguration : IEntityTypeConfiguration<AdminUser>
{
    public void Configure(EntityTypeBuilder<AdminUser> b)
    {
        b.ToTable("AdminUsers");
        b.HasKey(e => e.Id);

        b.Property(e => e.Username).IsRequired().HasMaxLength(100);
        b.Property(e => e.PasswordHash).IsRequired().HasMaxLength(200);
        b.Property(e => e.DisplayName).HasMaxLength(200);
        // When Role or AuthSource is null at insert, EF omits the column and the database fills in
        // "admins" or "Local", so a user saved without a role gets the admins role.
        b.Property(e => e.Role).IsRequired().HasMaxLength(50).HasDefaultValue("admins");
        b.Property(e => e.AuthSource).IsRequired().HasMaxLength(20).HasDefaultValue("Local");
        b.Property(e => e.ExternalId).HasMaxLength(256);

        b.HasIndex(e => e.Username).IsUnique();
        b.HasIndex(e => e.IsActive);
        b.HasIndex(e => e.ExternalId);

        // SetNull: deleting a provider orphans the user rather than blocking.
        b.HasOne<SsoProvider>().WithMany()
            .HasForeignKey(e => e.SsoProviderId)
            .OnDelete(DeleteBehavior.SetNull)
            .IsRequired(false);
    }
}
