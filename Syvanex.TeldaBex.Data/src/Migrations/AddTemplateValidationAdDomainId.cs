/*
 * Adds a nullable ValidationAdDomainId column to CertificateTemplates and fills it from the domain
 * of the request validation rules each template lists in its ValidationRuleIds JSON array. It then
 * indexes the new column. Down removes the index before the column.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Syvanex.TeldaBex.Data;
#nullable disable
namespace Syvanex.TeldaBex.Data.Migrations;

[DbContext(typeof(TeldaBexDbContext))]
[Migration("20260709000000_AddTemplateValidationAdDomainId")]
public class AddTemplateValidationAdDomainId : Migration {
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The backfill casts each array element to uuid, joins it to RequestValidationRules by Id,
        // and copies that rule's AdDomainId. A template listing one rule whose AdDomainId is D
        // gets D; a rule with a NULL domain leaves NULL; an element that is not uuid text makes
        // the cast fail. If a template's rules name several domains, PostgreSQL's UPDATE ... FROM
        // uses just one joined row, and which one is not defined. The IS NULL test keeps values
        // already set, so a rerun only fills empty rows.
        migrationBuilder.Sql("""
            ALTER TABLE "CertificateTemplates"
            ADD COLUMN IF NOT EXISTS "ValidationAdDomainId" uuid NULL;
            """);
        // Backfill from the template's listed validation rules (skipped if there is no rules array).
        migrationBuilder.Sql("""
            UPDATE "CertificateTemplates" t
            SET "ValidationAdDomainId" = sub."AdDomainId"
            FROM (
                SELECT t2."Id" AS "TemplateId", r."AdDomainId"
                FROM "CertificateTemplates" t2
                CROSS JOIN LATERAL (
                    SELECT (elem)::uuid AS "RuleId"
                    FROM jsonb_array_elements_text(t2."ValidationRuleIds") AS elem
                ) ids
                JOIN "RequestValidationRules" r ON r."Id" = ids."RuleId"
                WHERE jsonb_typeof(t2."ValidationRuleIds") = 'array'
                  AND jsonb_array_length(t2."ValidationRuleIds") > 0
            ) sub
            WHERE t."Id" = sub."TemplateId"
              AND t."ValidationAdDomainId" IS NULL;
            """);
        // Index the new column.
        migrationBuilder.Sql("""
            CREATE INDEX IF NOT EXISTS "IX_CertificateTemplates_ValidationAdDomainId"
            ON "CertificateTemplates" ("ValidationAdDomainId");
            """);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The index is dropped explicitly first. Dropping the column would also remove it, and IF
        // EXISTS on both statements lets Down run when either is already gone.
        migrationBuilder.Sql("""
            DROP INDEX IF EXISTS "IX_CertificateTemplates_ValidationAdDomainId";
            """);
        migrationBuilder.Sql("""
            ALTER TABLE "CertificateTemplates"
            DROP COLUMN IF EXISTS "ValidationAdDomainId";
            """);
    }

    /// <inheritdoc />
    protected override void BuildTargetModel(ModelBuilder modelBuilder) { }
}
