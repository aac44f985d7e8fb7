/*
 * Maps API keys to a table with a required hash and prefix, the scope stored by enum name, and a
 * revoked flag that defaults to false.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Data.Configurations;

internal sealed class ApiKeyConfiguration : IEntityTypeConfiguration<ApiKey>
{
    public void Configure(EntityTypeBuilder<ApiKey> b)
    {
        b.ToTable("ApiKeys");
        b.HasKey(e => e.Id);

        b.Property(e => e.Name).IsRequired().HasMaxLength(200);
        b.Property(e => e.KeyHash).IsRequired().HasMaxLength(64);
        b.Property(e => e.KeyPrefix).IsRequired().HasMaxLength(20);
        b.Property(e => e.CreatedBy).HasMaxLength(500);
        b.Property(e => e.Scope).HasConversion<string>();
        b.Property(e => e.Description).HasMaxLength(500);
        b.Property(e => e.IsRevoked).IsRequired().HasDefaultValue(false);

        // The unique hash index lets a hash match at most one key, while several keys may share a
        // prefix.
        b.HasIndex(e => e.KeyHash).IsUnique();
        b.HasIndex(e => e.KeyPrefix);
        b.HasIndex(e => e.IsActive);
    }
}
