/*
 * Maps reusable deployment credentials to DeploymentCredentials, storing the required
 * configuration JSON in a text column and CredentialType as its enum name.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Data.Configurations;

internal sealed class DeploymentCredentialConfiguration : IEntityTypeConfiguration<DeploymentCredential>
{
    public void Configure(EntityTypeBuilder<DeploymentCredential> b)
    {
        b.ToTable("DeploymentCredentials");
        b.HasKey(e => e.Id);

        b.Property(e => e.Name).IsRequired().HasMaxLength(200);
        b.Property(e => e.Description).HasMaxLength(1000);
        b.Property(e => e.CredentialType).HasConversion<string>().HasMaxLength(30);
        b.Property(e => e.ConfigJson).HasColumnType("text").IsRequired();

        // Name is indexed but not unique, so more than one credential can have the same name.
        b.HasIndex(e => e.Name);
    }
}
