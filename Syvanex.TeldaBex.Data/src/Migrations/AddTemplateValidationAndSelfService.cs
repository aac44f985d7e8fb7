/*
 * Adds three columns to CertificateTemplates, plus an index on AvailableSelfService, and removes
 * them again on rollback. Up runs one PL/pgSQL block that creates each column and the index only
 * when a catalog lookup finds it missing. A database that already has some of them is therefore
 * left as it is.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Syvanex.TeldaBex.Data.Migrations;

/// <summary>
/// Adds ValidationRuleIds, AvailableSelfService, and SelfServiceSubjectMode
/// columns to CertificateTemplates. Guarded by conditional DO blocks so they are
/// safe to apply even if the columns already exist (e.g. on a re-run).
/// </summary>
[DbContext(typeof(TeldaBexDbContext))]
[Migration("20260612000000_AddTemplateValidationAndSelfService")]
public class AddTemplateValidationAndSelfService : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Each NOT NULL column has a default, so existing template rows are filled when the column
        // is added: an empty JSON array, false, and 'UserSpecified'. Without these defaults,
        // adding a NOT NULL column to a table that already has rows would fail.
        migrationBuilder.Sql(@"
DO $$
BEGIN
    IF NOT EXISTS (
        SELECT 1 FROM information_schema.columns
        WHERE table_name = 'CertificateTemplates' AND column_name = 'ValidationRuleIds'
    ) THEN
        ALTER TABLE ""CertificateTemplates"" ADD COLUMN ""ValidationRuleIds"" jsonb NOT NULL DEFAULT '[]';
    END IF;

    IF NOT EXISTS (
        SELECT 1 FROM information_schema.columns
        WHERE table_name = 'CertificateTemplates' AND column_name = 'AvailableSelfService'
    ) THEN
        ALTER TABLE ""CertificateTemplates"" ADD COLUMN ""AvailableSelfService"" boolean NOT NULL DEFAULT false;
    END IF;

    IF NOT EXISTS (
        SELECT 1 FROM information_schema.columns
        WHERE table_name = 'CertificateTemplates' AND column_name = 'SelfServiceSubjectMode'
    ) THEN
        ALTER TABLE ""CertificateTemplates"" ADD COLUMN ""SelfServiceSubjectMode"" varchar(50) NOT NULL DEFAULT 'UserSpecified';
    END IF;

    IF NOT EXISTS (
        SELECT 1 FROM pg_indexes
        WHERE tablename = 'CertificateTemplates' AND indexname = 'IX_CertificateTemplates_AvailableSelfService'
    ) THEN
        CREATE INDEX ""IX_CertificateTemplates_AvailableSelfService"" ON ""CertificateTemplates"" (""AvailableSelfService"");
    END IF;
END
$$;
");
    }

    /// <summary>
    /// Down uses EF Core operations with no existence checks, so it expects the index and all three
    /// columns to be present.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The index is dropped before the columns, while AvailableSelfService still exists to
        // carry it.
        migrationBuilder.DropIndex(
            name: "IX_CertificateTemplates_AvailableSelfService",
            table: "CertificateTemplates");

        migrationBuilder.DropColumn(name: "ValidationRuleIds",     table: "CertificateTemplates");
        migrationBuilder.DropColumn(name: "AvailableSelfService",  table: "CertificateTemplates");
        migrationBuilder.DropColumn(name: "SelfServiceSubjectMode", table: "CertificateTemplates");
    }

    protected override void BuildTargetModel(ModelBuilder modelBuilder)
    {
    }
}
