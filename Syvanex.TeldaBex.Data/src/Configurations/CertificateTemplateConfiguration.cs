/*
 * Maps certificate templates to the CertificateTemplates table. It caps text lengths, stores enums
 * by their member names and converts three list properties to and from jsonb using one shared set
 * of web-default JSON options. It also adds lookup indexes and an optional link to an issuing
 * authority. EF Core calls Configure once while building the model, so these rules govern every
 * read and write of a template.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Syvanex.TeldaBex.Core.Models;
using System.Text.Json;

namespace Syvanex.TeldaBex.Data.Configurations;

internal sealed class CertificateTemplateConfiguration : IEntityTypeConfiguration<CertificateTemplate>
{
    // Shared JSON serializer options for every jsonb list-valued property on this entity.
    private static readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web);

    public void Configure(EntityTypeBuilder<CertificateTemplate> b)
    {
        b.ToTable("CertificateTemplates");
        b.HasKey(e => e.Id);

        b.Property(e => e.Name).HasMaxLength(100).IsRequired();
        b.Property(e => e.Description).HasMaxLength(1000);
        // Stored as the enum member's name, so reordering members is harmless, but renaming one
        // leaves existing rows that hold the old name unreadable.
        b.Property(e => e.KeyAlgorithm).HasConversion<string>();
        b.Property(e => e.SubjectMapping).HasConversion<string>();
        b.Property(e => e.SubjectMappingExpression).HasMaxLength(500);
        b.Property(e => e.SubjectMappingSourceField).HasMaxLength(100);

        // List<string> — JSON array stored as jsonb
        b.Property(e => e.ExtendedKeyUsageOids)
            .HasColumnType("jsonb")
            .HasConversion(
                v => JsonSerializer.Serialize(v, _json),
                v => JsonSerializer.Deserialize<List<string>>(v, _json)!);

        // List<SanType> — store as string array, deserialize via Enum.Parse
        b.Property(e => e.AllowedSanTypes)
            .HasColumnType("jsonb")
            .HasConversion(
                v => JsonSerializer.Serialize(v.Select(s => s.ToString()).ToList(), _json),
                v => JsonSerializer.Deserialize<List<string>>(v, _json)!
                       .Select(s => Enum.Parse<SanType>(s)).ToList());

        // Each CustomExtension is written as a JSON object whose property names follow the web
        // defaults (camelCase), and reads match them case-insensitively.
        b.Property(e => e.CustomExtensions)
            .HasColumnType("jsonb")
            .HasConversion(
                v => JsonSerializer.Serialize(v, _json),
                v => JsonSerializer.Deserialize<List<CustomExtension>>(v, _json)!);
        // Référence AD domain UUID.
        // Pas de navigation FK pour eviter le SetNull automatique : on garde la
        // reference dynamique pour pouvoir investiguer un template orphelin.
        b.Property(e => e.ValidationAdDomainId);
        // The column has no foreign key, but this index still keeps lookups of templates by domain
        // fast.
        b.HasIndex(e => e.ValidationAdDomainId);
        b.Property(e => e.SelfServiceSubjectMode).HasConversion<string>();

        // Names are unique, so saving a second template with an existing name fails with a
        // database error.
        b.HasIndex(e => e.Name).IsUnique();
        b.HasIndex(e => e.IsActive);
        b.HasIndex(e => e.IsBuiltIn);
        b.HasIndex(e => e.AvailableSelfService);

        // The issuing authority is optional. Deleting that authority clears IssuingCaId on its
        // templates instead of blocking the delete or removing them, and WithMany() without an
        // argument gives the authority no collection of templates.
        b.HasOne(e => e.IssuingCa)
            .WithMany()
            .HasForeignKey(e => e.IssuingCaId)
            .IsRequired(false)
            .OnDelete(DeleteBehavior.SetNull);
    }
}
