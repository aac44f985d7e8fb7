/*
 * Drops the RequestValidationRules table and the ValidationRuleIds column of CertificateTemplates.
 * Each statement uses IF EXISTS, so reruns succeed.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Syvanex.TeldaBex.Data.Migrations;

[DbContext(typeof(TeldaBexDbContext))]
[Migration("20260924000000_DropRequestValidationRules")]
public class DropRequestValidationRules : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql(@"
DROP TABLE IF EXISTS ""RequestValidationRules"";
ALTER TABLE ""CertificateTemplates"" DROP COLUMN IF EXISTS ""ValidationRuleIds"";
");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The column comes back as jsonb with an empty-array default, so every existing template
        // satisfies NOT NULL. The earlier rule ids are not recovered.
        migrationBuilder.Sql(@"
ALTER TABLE ""CertificateTemplates"" ADD COLUMN IF NOT EXISTS ""ValidationRuleIds"" jsonb NOT NULL DEFAULT '[]';
");
    }

    protected override void BuildTargetModel(ModelBuilder modelBuilder) { }
}
