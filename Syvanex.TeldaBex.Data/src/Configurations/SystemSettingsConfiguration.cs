/*
 * Maps the single settings entity to the SystemSettings table, caps the lengths of its plain text
 * columns, and stores each group of settings as a JSON string in its own PostgreSQL jsonb column.
 * For each group, only the string property is mapped. Its typed counterpart is left out of the
 * model, so EF Core reads and writes just the JSON text.
 */
using Syvanex.TeldaBex.Core.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Syvanex.TeldaBex.Data.Configurations;

internal sealed class SystemSettingsConfiguration : IEntityTypeConfiguration<SystemSettings>
{
    public void Configure(EntityTypeBuilder<SystemSettings> b)
    {
        b.ToTable("SystemSettings");
        b.HasKey(e => e.Id);

        // Core columns
        b.Property(e => e.ServerUrl).HasMaxLength(500);
        b.Property(e => e.TimeZoneId).HasMaxLength(100);
        b.Property(e => e.DateLocale).HasMaxLength(35);
        b.Property(e => e.DateFormat).HasMaxLength(20);
        b.Property(e => e.TimeFormat).HasMaxLength(5);
        b.Property(e => e.EulaAcceptedVersion).HasMaxLength(20);
        b.Property(e => e.EulaAcceptedBy).HasMaxLength(256);
        b.Property(e => e.UpdatedBy).HasMaxLength(200);
        b.Property(e => e.EnrolmentTokenHash).HasMaxLength(64);

        // AgentDefaults → jsonb
        b.Property(e => e.AgentDefaultsJson)
         .HasColumnName("AgentDefaultsJson")
         .HasColumnType("jsonb");
        // Ignored, so it gets no column, and changes made only to it are never saved.
        b.Ignore(e => e.AgentDefaults);

        // Server settings → jsonb
        b.Property(e => e.ServerSettingsJson)
         .HasColumnName("ServerSettingsJson")
         .HasColumnType("jsonb");
        b.Ignore(e => e.ServerSettings);

        // CRL settings → jsonb
        b.Property(e => e.CrlSettingsJson)
         .HasColumnName("CrlSettingsJson")
         .HasColumnType("jsonb");
        b.Ignore(e => e.CrlPublisherSettings);

        // Licensing settings → jsonb
        b.Property(e => e.LicensingSettingsJson)
         .HasColumnName("LicensingSettingsJson")
         .HasColumnType("jsonb");
        b.Ignore(e => e.LicensingConfig);

        // Syslog settings → jsonb
        b.Property(e => e.SyslogSettingsJson)
         .HasColumnName("SyslogSettingsJson")
         .HasColumnType("jsonb");
        b.Ignore(e => e.SyslogConfig);

        // Webhook settings → jsonb
        b.Property(e => e.WebhookSettingsJson)
         .HasColumnName("WebhookSettingsJson")
         .HasColumnType("jsonb");
        b.Ignore(e => e.WebhookConfig);

        // Security settings → jsonb
        b.Property(e => e.SecuritySettingsJson)
         .HasColumnName("SecuritySettingsJson")
         .HasColumnType("jsonb");
        b.Ignore(e => e.SecurityConfig);

        // Forwarded headers settings → jsonb
        b.Property(e => e.ForwardedHeadersSettingsJson)
         .HasColumnName("ForwardedHeadersSettingsJson")
         .HasColumnType("jsonb");
        b.Ignore(e => e.ForwardedHeadersConfig);
    }
}
