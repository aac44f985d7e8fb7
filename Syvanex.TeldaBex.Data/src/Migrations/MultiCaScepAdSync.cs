/*
 * Adds three independent settings: an optional issuing certificate authority per certificate
 * template, an integer sync interval per AdDomains row, and nullable SCEP settings text on
 * SystemSettings. Up guards each column, index and foreign key with a catalog lookup. Down removes
 * them, taking the template's foreign key and index off before its column.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Syvanex.TeldaBex.Data.Migrations
{
    [DbContext(typeof(TeldaBexDbContext))]
    [Migration("20260627000000_MultiCaScepAdSync")]
    public class MultiCaScepAdSync : Migration
    {
        /// <summary>
        /// IssuingCaId is nullable, so existing templates start with no authority. Its key uses ON
        /// DELETE SET NULL, so deleting an authority clears the link on its templates instead of
        /// failing or deleting them. AdSyncIntervalHours is NOT NULL with default 1, which fills
        /// every existing AdDomains row with 1 when the column is added. ScepSettingsJson is
        /// nullable text with no default, so existing settings rows read NULL.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql(@"
DO $$
BEGIN
    -- ── CertificateTemplates.IssuingCaId ─────────────────────────────────
    IF NOT EXISTS (
        SELECT 1 FROM information_schema.columns
        WHERE table_name='CertificateTemplates' AND column_name='IssuingCaId'
    ) THEN
        ALTER TABLE ""CertificateTemplates"" ADD COLUMN ""IssuingCaId"" uuid;
    END IF;

    IF NOT EXISTS (
        SELECT 1 FROM pg_indexes
        WHERE tablename='CertificateTemplates' AND indexname='IX_CertificateTemplates_IssuingCaId'
    ) THEN
        CREATE INDEX ""IX_CertificateTemplates_IssuingCaId""
            ON ""CertificateTemplates"" (""IssuingCaId"");
    END IF;

    IF NOT EXISTS (
        SELECT 1 FROM information_schema.table_constraints
        WHERE constraint_name='FK_CertificateTemplates_CertificateAuthorities_IssuingCaId'
    ) THEN
        ALTER TABLE ""CertificateTemplates""
            ADD CONSTRAINT ""FK_CertificateTemplates_CertificateAuthorities_IssuingCaId""
            FOREIGN KEY (""IssuingCaId"")
            REFERENCES ""CertificateAuthorities"" (""Id"")
            ON DELETE SET NULL;
    END IF;

    -- ── AdDomains.AdSyncIntervalHours ─────────────────────────────────────
    IF NOT EXISTS (
        SELECT 1 FROM information_schema.columns
        WHERE table_name='AdDomains' AND column_name='AdSyncIntervalHours'
    ) THEN
        ALTER TABLE ""AdDomains""
            ADD COLUMN ""AdSyncIntervalHours"" integer NOT NULL DEFAULT 1;
    END IF;

    -- ── SystemSettings.ScepSettingsJson ───────────────────────────────────
    IF NOT EXISTS (
        SELECT 1 FROM information_schema.columns
        WHERE table_name='SystemSettings' AND column_name='ScepSettingsJson'
    ) THEN
        ALTER TABLE ""SystemSettings"" ADD COLUMN ""ScepSettingsJson"" text;
    END IF;
END $$;
");
        }

        /// <summary>
        /// Each drop is guarded by an existence check, so Down also runs against a database where
        /// Up was only partly applied. Dropping the columns discards their stored values.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql(@"
DO $$
BEGIN
    -- Drop FK and column: CertificateTemplates.IssuingCaId
    IF EXISTS (
        SELECT 1 FROM information_schema.table_constraints
        WHERE constraint_name='FK_CertificateTemplates_CertificateAuthorities_IssuingCaId'
    ) THEN
        ALTER TABLE ""CertificateTemplates""
            DROP CONSTRAINT ""FK_CertificateTemplates_CertificateAuthorities_IssuingCaId"";
    END IF;

    IF EXISTS (
        SELECT 1 FROM pg_indexes
        WHERE tablename='CertificateTemplates' AND indexname='IX_CertificateTemplates_IssuingCaId'
    ) THEN
        DROP INDEX ""IX_CertificateTemplates_IssuingCaId"";
    END IF;

    IF EXISTS (
        SELECT 1 FROM information_schema.columns
        WHERE table_name='CertificateTemplates' AND column_name='IssuingCaId'
    ) THEN
        ALTER TABLE ""CertificateTemplates"" DROP COLUMN ""IssuingCaId"";
    END IF;

    -- Drop column: AdDomains.AdSyncIntervalHours
    IF EXISTS (
        SELECT 1 FROM information_schema.columns
        WHERE table_name='AdDomains' AND column_name='AdSyncIntervalHours'
    ) THEN
        ALTER TABLE ""AdDomains"" DROP COLUMN ""AdSyncIntervalHours"";
    END IF;

    -- Drop column: SystemSettings.ScepSettingsJson
    IF EXISTS (
        SELECT 1 FROM information_schema.columns
        WHERE table_name='SystemSettings' AND column_name='ScepSettingsJson'
    ) THEN
        ALTER TABLE ""SystemSettings"" DROP COLUMN ""ScepSettingsJson"";
    END IF;
END $$;
");
        }

        /// <summary>
        /// Left empty, so this migration records no target model of its own.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder) { }
    }
}
