/*
 * Adds a boolean IsAgentIdentityCa flag to CertificateAuthorities with an index on it, and Down
 * removes both.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Syvanex.TeldaBex.Data.Migrations
{
    [DbContext(typeof(TeldaBexDbContext))]
    [Migration("20260628000000_AddAgentIdentityCa")]
    public class AddAgentIdentityCa : Migration
    {
        /// <summary>
        /// The column is NOT NULL with default false, so every existing authority is unflagged
        /// after the upgrade. The index is created separately and only when absent, so a re-run
        /// finds both already in place and changes nothing.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql(@"
DO $$
BEGIN
    -- ── CertificateAuthorities.IsAgentIdentityCa ──────────────────────────
    IF NOT EXISTS (
        SELECT 1 FROM information_schema.columns
        WHERE table_name='CertificateAuthorities' AND column_name='IsAgentIdentityCa'
    ) THEN
        ALTER TABLE ""CertificateAuthorities""
            ADD COLUMN ""IsAgentIdentityCa"" boolean NOT NULL DEFAULT false;
    END IF;

    IF NOT EXISTS (
        SELECT 1 FROM pg_indexes
        WHERE tablename='CertificateAuthorities' AND indexname='IX_CertificateAuthorities_IsAgentIdentityCa'
    ) THEN
        CREATE INDEX ""IX_CertificateAuthorities_IsAgentIdentityCa""
            ON ""CertificateAuthorities"" (""IsAgentIdentityCa"");
    END IF;
END $$;
");
        }

        /// <summary>
        /// The index goes first, then the column. Dropping the column would also drop its index,
        /// and checking each by name lets either step pass when that object is already gone.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql(@"
DO $$
BEGIN
    IF EXISTS (
        SELECT 1 FROM pg_indexes
        WHERE tablename='CertificateAuthorities' AND indexname='IX_CertificateAuthorities_IsAgentIdentityCa'
    ) THEN
        DROP INDEX ""IX_CertificateAuthorities_IsAgentIdentityCa"";
    END IF;

    IF EXISTS (
        SELECT 1 FROM information_schema.columns
        WHERE table_name='CertificateAuthorities' AND column_name='IsAgentIdentityCa'
    ) THEN
        ALTER TABLE ""CertificateAuthorities"" DROP COLUMN ""IsAgentIdentityCa"";
    END IF;
END $$;
");
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder) { }
    }
}
