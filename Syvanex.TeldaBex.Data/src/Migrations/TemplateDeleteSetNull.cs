/*
 * Lets issued certificates outlive their template. Up makes IssuedCertificates.TemplateId nullable
 * and rebuilds its foreign key so that deleting a template sets the reference to NULL; Down
 * restores NOT NULL with an ON DELETE RESTRICT key. Each direction is a single PL/pgSQL block in
 * which the old key must be dropped before a new one of the same name is added.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Syvanex.TeldaBex.Data;
#nullable disable
namespace Syvanex.TeldaBex.Data.Migrations;

/// <summary>
/// In Up, the column is relaxed only if information_schema reports it as NOT NULL, and the key is
/// dropped only if present. The ADD CONSTRAINT always runs, so every run ends with exactly one key
/// of that name. Adding the key checks existing rows: a TemplateId that points at a missing
/// template makes it fail, while NULLs pass. Example: after Up, deleting template T leaves its
/// certificates in place with TemplateId NULL. In Down, the SET NOT NULL and ADD CONSTRAINT
/// statements run without guards.
/// </summary>
[DbContext(typeof(TeldaBexDbContext))]
[Migration("20260710000000_TemplateDeleteSetNull")]
public class TemplateDeleteSetNull : Migration {
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder) =>
        migrationBuilder.Sql("""

DO $$
BEGIN
    -- Make the column nullable (idempotent: only if currently NOT NULL).
    IF EXISTS (
        SELECT 1 FROM information_schema.columns
        WHERE table_name='IssuedCertificates'
          AND column_name='TemplateId'
          AND is_nullable='NO'
    ) THEN
        ALTER TABLE "IssuedCertificates" ALTER COLUMN "TemplateId" DROP NOT NULL;
    END IF;

    -- Recreate the FK with ON DELETE SET NULL.
    IF EXISTS (
        SELECT 1 FROM information_schema.table_constraints
        WHERE constraint_name='FK_IssuedCertificates_CertificateTemplates'
          AND table_name='IssuedCertificates'
    ) THEN
        ALTER TABLE "IssuedCertificates"
            DROP CONSTRAINT "FK_IssuedCertificates_CertificateTemplates";
    END IF;

    ALTER TABLE "IssuedCertificates"
        ADD CONSTRAINT "FK_IssuedCertificates_CertificateTemplates"
        FOREIGN KEY ("TemplateId") REFERENCES "CertificateTemplates" ("Id")
        ON DELETE SET NULL;
END $$;
""");

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder) =>
        migrationBuilder.Sql("""

DO $$
BEGIN
    -- Restore RESTRICT behaviour.
    IF EXISTS (
        SELECT 1 FROM information_schema.table_constraints
        WHERE constraint_name='FK_IssuedCertificates_CertificateTemplates'
          AND table_name='IssuedCertificates'
    ) THEN
        ALTER TABLE "IssuedCertificates"
            DROP CONSTRAINT "FK_IssuedCertificates_CertificateTemplates";
    END IF;

    -- NOTE: re-adding NOT NULL will fail if any rows now have a null TemplateId
    -- (i.e. a template was deleted while this migration was applied). Those rows
    -- must be repointed or removed before rolling back.
    ALTER TABLE "IssuedCertificates" ALTER COLUMN "TemplateId" SET NOT NULL;

    ALTER TABLE "IssuedCertificates"
        ADD CONSTRAINT "FK_IssuedCertificates_CertificateTemplates"
        FOREIGN KEY ("TemplateId") REFERENCES "CertificateTemplates" ("Id")
        ON DELETE RESTRICT;
END $$;
""");

    /// <inheritdoc />
    protected override void BuildTargetModel(ModelBuilder modelBuilder) { }
}
