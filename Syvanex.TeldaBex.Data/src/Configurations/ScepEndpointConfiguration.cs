/*
 * Maps the SCEP endpoint's challenge mode and AD provisioning mode as enum names, matching the
 * text columns the migrations create for them.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Data.Configurations;

internal sealed class ScepEndpointConfiguration : IEntityTypeConfiguration<ScepEndpoint>
{
    public void Configure(EntityTypeBuilder<ScepEndpoint> b)
    {
        b.Property(e => e.ChallengeMode).HasConversion<string>();
        b.Property(e => e.AdProvisioningMode).HasConversion<string>();
    }
}
