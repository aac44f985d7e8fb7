/*
 * Adds the same three CertificateTemplates columns and the same index as
 * AddTemplateValidationAndSelfService. It uses PostgreSQL's ADD COLUMN IF NOT EXISTS and CREATE
 * INDEX IF NOT EXISTS instead of catalog lookups, so it succeeds whether or not they are already
 * there. Down removes the index and the columns with IF EXISTS guards.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Syvanex.TeldaBex.Data.Migrations;

/// <summary>
/// Repair migration: safely adds ValidationRuleIds, AvailableSelfService, and
/// SelfServiceSubjectMode columns to CertificateTemplates.
///
/// IF NOT EXISTS guards make this migration idempotent, whether or not the
/// columns already exist.
/// </summary>
[DbContext(typeof(TeldaBexDbContext))]
[Migration("20260613000000_FixMissingTemplateColumns")]
public class FixMissingTemplateColumns : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The defaults match the earlier step ('[]', false, 'UserSpecified'), so rows get the same
        // values whichever step created a column. A column that already exists keeps its current
        // definition.
        migrationBuilder.Sql(@"
                ALTER TABLE ""CertificateTemplates""
                    ADD COLUMN IF NOT EXISTS ""ValidationRuleIds"" jsonb NOT NULL DEFAULT '[]';

                ALTER TABLE ""CertificateTemplates""
                    ADD COLUMN IF NOT EXISTS ""AvailableSelfService"" boolean NOT NULL DEFAULT false;

                ALTER TABLE ""CertificateTemplates""
                    ADD COLUMN IF NOT EXISTS ""SelfServiceSubjectMode"" varchar(50) NOT NULL DEFAULT 'UserSpecified';

                CREATE INDEX IF NOT EXISTS ""IX_CertificateTemplates_AvailableSelfService""
                    ON ""CertificateTemplates"" (""AvailableSelfService"");
            ");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The index goes first, then the columns in the reverse of their creation order. Every
        // drop is guarded, so this Down also completes when some of these objects are already
        // gone.
        migrationBuilder.Sql(@"
                DROP INDEX IF EXISTS ""IX_CertificateTemplates_AvailableSelfService"";

                ALTER TABLE ""CertificateTemplates""
                    DROP COLUMN IF EXISTS ""SelfServiceSubjectMode"";

                ALTER TABLE ""CertificateTemplates""
                    DROP COLUMN IF EXISTS ""AvailableSelfService"";

                ALTER TABLE ""CertificateTemplates""
                    DROP COLUMN IF EXISTS ""ValidationRuleIds"";
            ");
    }

    protected override void BuildTargetModel(ModelBuilder modelBuilder)
    {
    }
}
