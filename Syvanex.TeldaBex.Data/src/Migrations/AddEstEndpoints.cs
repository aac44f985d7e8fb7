/*
 * Creates the EstEndpoints table, which has foreign keys to CertificateTemplates and
 * CertificateAuthorities, plus three indexes, and drops the table on downgrade. The table and each
 * index are guarded by separate catalog lookups. As a result, a database that already has the
 * table but lacks an index still gets that index on a rerun. Both referenced tables must already
 * exist; otherwise CREATE TABLE fails and the statement's changes are undone.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Syvanex.TeldaBex.Data.Migrations;

/// <summary>
/// Adds the EstEndpoints table for RFC 7030 Enrollment over Secure Transport (EST).
///
/// Each row is one EST endpoint: a unique slug (URL identifier), the certificate
/// template enforced on every enrollment request, the issuing CA, and policy flags.
/// </summary>
[DbContext(typeof(TeldaBexDbContext))]
[Migration("20260715000000_AddEstEndpoints")]
public class AddEstEndpoints : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Both foreign keys use ON DELETE RESTRICT, so deleting a template or CA that an endpoint
        // still references fails. A null IssuingCaId is allowed and references nothing. When an
        // insert omits Id, it gets a random uuid, and CreatedAt and UpdatedAt take now() only at
        // insert. The unique Slug index is case-sensitive at the database level, so 'Abc' and
        // 'abc' can both be stored. PostgreSQL does not index referencing columns on its own, so
        // the TemplateId and IssuingCaId indexes serve lookups by parent and the RESTRICT checks
        // when a parent is deleted.
        migrationBuilder.Sql("""
            DO $$
            BEGIN
                -- ── EstEndpoints table ─────────────────────────────────────────────────
                IF NOT EXISTS (
                    SELECT 1 FROM information_schema.tables
                    WHERE table_name = 'EstEndpoints'
                ) THEN
                    CREATE TABLE "EstEndpoints" (
                        "Id"                   uuid          NOT NULL DEFAULT gen_random_uuid(),
                        "Slug"                 varchar(100)  NOT NULL,
                        "Name"                 varchar(200)  NOT NULL,
                        "Description"          varchar(1000) NULL,
                        "TemplateId"           uuid          NOT NULL,
                        "IssuingCaId"          uuid          NULL,
                        "EnforceApprovalRules" boolean       NOT NULL DEFAULT false,
                        "IsEnabled"            boolean       NOT NULL DEFAULT true,
                        "CreatedAt"            timestamptz   NOT NULL DEFAULT now(),
                        "UpdatedAt"            timestamptz   NOT NULL DEFAULT now(),
                        CONSTRAINT "PK_EstEndpoints" PRIMARY KEY ("Id"),
                        CONSTRAINT "FK_EstEndpoints_CertificateTemplates"
                            FOREIGN KEY ("TemplateId") REFERENCES "CertificateTemplates" ("Id")
                            ON DELETE RESTRICT,
                        CONSTRAINT "FK_EstEndpoints_CertificateAuthorities"
                            FOREIGN KEY ("IssuingCaId") REFERENCES "CertificateAuthorities" ("Id")
                            ON DELETE RESTRICT
                    );
                END IF;

                -- Unique index on Slug (case-insensitive via lower() is enforced in application code)
                IF NOT EXISTS (
                    SELECT 1 FROM pg_indexes
                    WHERE tablename = 'EstEndpoints' AND indexname = 'IX_EstEndpoints_Slug'
                ) THEN
                    CREATE UNIQUE INDEX "IX_EstEndpoints_Slug" ON "EstEndpoints" ("Slug");
                END IF;

                -- FK index on TemplateId
                IF NOT EXISTS (
                    SELECT 1 FROM pg_indexes
                    WHERE tablename = 'EstEndpoints' AND indexname = 'IX_EstEndpoints_TemplateId'
                ) THEN
                    CREATE INDEX "IX_EstEndpoints_TemplateId" ON "EstEndpoints" ("TemplateId");
                END IF;

                -- FK index on IssuingCaId
                IF NOT EXISTS (
                    SELECT 1 FROM pg_indexes
                    WHERE tablename = 'EstEndpoints' AND indexname = 'IX_EstEndpoints_IssuingCaId'
                ) THEN
                    CREATE INDEX "IX_EstEndpoints_IssuingCaId" ON "EstEndpoints" ("IssuingCaId");
                END IF;
            END $$;
            """);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping the table also removes its indexes and foreign keys. The referenced tables are
        // left untouched.
        migrationBuilder.Sql("DROP TABLE IF EXISTS \"EstEndpoints\";");
    }

    protected override void BuildTargetModel(ModelBuilder modelBuilder) { }
}
