/*
 * Maps PowerShell scripts to a table with a required script body of unlimited length and a
 * required name of at most 200 characters.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Data.Configurations;

internal sealed class PowerShellScriptConfiguration : IEntityTypeConfiguration<PowerShellScript>
{
    public void Configure(EntityTypeBuilder<PowerShellScript> b)
    {
        b.ToTable("PowerShellScripts");
        b.HasKey(e => e.Id);

        b.Property(e => e.Name).IsRequired().HasMaxLength(200);
        b.Property(e => e.Description).HasMaxLength(1000);
        b.Property(e => e.ScriptContent).IsRequired();
        b.Property(e => e.CreatedBy).HasMaxLength(500);

        // Saving a second script with an existing name fails at the database.
        b.HasIndex(e => e.Name).IsUnique();
    }
}
