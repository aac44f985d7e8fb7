/*
 * Moves certificate authorities that still use the shared legacy revocation paths onto paths built
 * from each authority's own Id, and Down moves them back. Both directions touch only rows whose
 * three paths all match the exact pattern being replaced, so a CA with any hand-edited path is
 * left alone. Rows flagged as agent identity CAs are never touched. A second run changes nothing,
 * because rows that were already rewritten no longer match.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Syvanex.TeldaBex.Data;
#nullable disable
namespace Syvanex.TeldaBex.Data.Migrations;

/// <summary>
/// Example: a non-agent CA with Id &lt;uuid&gt; and paths '/crl/ca.crl', '/crl/ca-delta.crl' and
/// '/ocsp' becomes '/crl/&lt;uuid&gt;/full.crl', '/crl/&lt;uuid&gt;/delta.crl' and
/// '/ocsp/&lt;uuid&gt;'. The Id is cast to text before concatenation, and Down rebuilds the same
/// strings to find which rows to revert.
/// </summary>
[DbContext(typeof(TeldaBexDbContext))]
[Migration("20260701000000_BackfillPerCaRevocationPaths")]
public class BackfillPerCaRevocationPaths : Migration {
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder) =>
        migrationBuilder.Sql("""
            UPDATE "CertificateAuthorities"
            SET "CrlPath"      = '/crl/' || "Id"::text || '/full.crl',
                "DeltaCrlPath" = '/crl/' || "Id"::text || '/delta.crl',
                "OcspPath"     = '/ocsp/' || "Id"::text
            WHERE "IsAgentIdentityCa" = FALSE
              AND "CrlPath"      = '/crl/ca.crl'
              AND "DeltaCrlPath" = '/crl/ca-delta.crl'
              AND "OcspPath"     = '/ocsp';
            """);

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder) =>
        // Revert to the legacy singular CA paths for any CA still using the per-CA convention.
        migrationBuilder.Sql("""
            UPDATE "CertificateAuthorities"
            SET "CrlPath"      = '/crl/ca.crl',
                "DeltaCrlPath" = '/crl/ca-delta.crl',
                "OcspPath"     = '/ocsp'
            WHERE "IsAgentIdentityCa" = FALSE
              AND "CrlPath"      = '/crl/' || "Id"::text || '/full.crl'
              AND "DeltaCrlPath" = '/crl/' || "Id"::text || '/delta.crl'
              AND "OcspPath"     = '/ocsp/' || "Id"::text;
            """);

    /// <inheritdoc />
    protected override void BuildTargetModel(ModelBuilder modelBuilder) { }
}
