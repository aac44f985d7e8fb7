/*
 * Adds one nullable timestamptz column, AgentIdentityCaRetiredAt, to CertificateAuthorities and
 * drops it on downgrade. Each side checks information_schema.columns first, so it can be rerun.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Syvanex.TeldaBex.Data.Migrations;

/// <summary>
/// Supports dual-generation agent identity CA:
///
/// AgentIdentityCaRetiredAt — UTC timestamp set when the retired old-gen
///                            AgentIdentity CA is marked as done.
/// </summary>
[DbContext(typeof(TeldaBexDbContext))]
[Migration("20260714000000_AddAgentIdentityCaGenerations")]
public class AddAgentIdentityCaGenerations : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The column has no default, so every existing CA row holds null until the application
        // writes a time.
        migrationBuilder.Sql("""
            DO $$
            BEGIN
                IF NOT EXISTS (SELECT 1 FROM information_schema.columns
                               WHERE table_name='CertificateAuthorities' AND column_name='AgentIdentityCaRetiredAt') THEN
                    ALTER TABLE "CertificateAuthorities" ADD COLUMN "AgentIdentityCaRetiredAt" timestamp with time zone;
                END IF;
            END
            $$;
            """);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping the column discards any retirement times already recorded. When the column does
        // not exist, the block does nothing.
        migrationBuilder.Sql("""
            DO $$
            BEGIN
                IF EXISTS (SELECT 1 FROM information_schema.columns
                           WHERE table_name='CertificateAuthorities' AND column_name='AgentIdentityCaRetiredAt') THEN
                    ALTER TABLE "CertificateAuthorities" DROP COLUMN "AgentIdentityCaRetiredAt";
                END IF;
            END
            $$;
            """);
    }

    /// <summary>
    /// The body is empty, so this migration builds no target model.
    /// </summary>
    protected override void BuildTargetModel(Microsoft.EntityFrameworkCore.ModelBuilder modelBuilder) { }
}
