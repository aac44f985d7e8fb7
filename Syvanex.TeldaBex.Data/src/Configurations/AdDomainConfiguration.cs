/*
 * Keeps the DomainName alias out of the AdDomains mapping. It reads and writes Name, which is the
 * stored column, so it has no column of its own.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Data.Configurations;

internal sealed class AdDomainConfiguration : IEntityTypeConfiguration<AdDomain>
{
    public void Configure(EntityTypeBuilder<AdDomain> b)
    {
        b.Ignore(e => e.DomainName);
    }
}
