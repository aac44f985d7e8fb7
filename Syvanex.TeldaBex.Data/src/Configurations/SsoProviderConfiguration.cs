/*
 * Maps single sign-on providers with a unique slug, the provider type stored by enum name, default
 * scopes, group claim and role, and group mappings stored as a JSON document.
 */
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Data.Configurations;

internal sealed class SsoProviderConfiguration : IEntityTypeConfiguration<SsoProvider>
{
    /// <summary>
    /// The shared Web defaults write camelCase property names and read them case-insensitively, so
    /// existing jsonb rows must keep that naming to load.
    /// </summary>
    private static readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web);

    public void Configure(EntityTypeBuilder<SsoProvider> b)
    {
        b.ToTable("SsoProviders");
        b.HasKey(e => e.Id);

        b.Property(e => e.Slug).IsRequired().HasMaxLength(100);
        b.Property(e => e.ProviderType).HasConversion<string>().HasMaxLength(30);
        b.Property(e => e.DisplayName).IsRequired().HasMaxLength(200);
        b.Property(e => e.Authority).HasMaxLength(500);
        b.Property(e => e.ClientId).HasMaxLength(500);
        b.Property(e => e.Scopes).IsRequired().HasMaxLength(500).HasDefaultValue("openid profile email");
        b.Property(e => e.GroupClaimName).IsRequired().HasMaxLength(100).HasDefaultValue("groups");
        b.Property(e => e.DefaultRole).IsRequired().HasMaxLength(50).HasDefaultValue("users");
        // The list is serialized into a PostgreSQL jsonb column on save and deserialized back on
        // load, and an empty list is stored as "[]".
        b.Property(e => e.GroupMappings)
            .HasConversion(
                v => JsonSerializer.Serialize(v, _json),
                v => JsonSerializer.Deserialize<List<OidcGroupMapping>>(v, _json)!)
            .HasColumnType("jsonb");

        b.HasIndex(e => e.Slug).IsUnique();
    }
}
