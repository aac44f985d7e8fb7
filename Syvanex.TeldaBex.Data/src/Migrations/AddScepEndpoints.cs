/*
 * Creates the ScepEndpoints table with indexes on its slug, template and issuing CA, and links
 * ScepChallenges rows to an endpoint through a new nullable ScepEndpointId. Up runs as one
 * PL/pgSQL block, and each step checks information_schema or pg_indexes first, so a rerun skips
 * whatever already exists. The table must exist before the ScepChallenges key that references it.
 * Down works in reverse: it drops that key and column before the table, because PostgreSQL refuses
 * DROP TABLE while another table's foreign key still depends on it. The table's own indexes and
 * keys are dropped with it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Syvanex.TeldaBex.Data;
#nullable disable
namespace Syvanex.TeldaBex.Data.Migrations;

/// <summary>
/// Each endpoint must reference a template and may reference an issuing CA, and it blocks deletion
/// of either while it refers to them; deleting an endpoint sets its challenges' ScepEndpointId to
/// NULL. New rows get a uuid from gen_random_uuid(), ChallengeMode 'Otp', 10 expiry minutes, one
/// token use, approval rules off and the endpoint enabled. The Slug index compares exact text, so
/// 'Lab' and 'lab' both pass it. The ScepChallenges key and index are created only together with
/// the column, so if the column already exists without them, Up does not add them.
/// </summary>
[DbContext(typeof(TeldaBexDbContext))]
[Migration("20260711000000_AddScepEndpoints")]
public class AddScepEndpoints : Migration {
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder) =>
        migrationBuilder.Sql("""

DO $$
BEGIN
    -- ── ScepEndpoints table ────────────────────────────────────────────────
    IF NOT EXISTS (
        SELECT 1 FROM information_schema.tables
        WHERE table_name = 'ScepEndpoints'
    ) THEN
        CREATE TABLE "ScepEndpoints" (
            "Id"                       uuid        NOT NULL DEFAULT gen_random_uuid(),
            "Slug"                     varchar(100) NOT NULL,
            "Name"                     varchar(200) NOT NULL,
            "Description"              varchar(1000) NULL,
            "TemplateId"               uuid        NOT NULL,
            "IssuingCaId"              uuid        NULL,
            "ChallengeMode"            text        NOT NULL DEFAULT 'Otp',
            "StaticPasswordProtected"  text        NULL,
            "TokenExpiryMinutes"       int         NOT NULL DEFAULT 10,
            "MaxTokenUses"             int         NOT NULL DEFAULT 1,
            "EnforceApprovalRules"     boolean     NOT NULL DEFAULT false,
            "IsEnabled"                boolean     NOT NULL DEFAULT true,
            "CreatedAt"               timestamptz NOT NULL DEFAULT now(),
            "UpdatedAt"               timestamptz NOT NULL DEFAULT now(),
            CONSTRAINT "PK_ScepEndpoints" PRIMARY KEY ("Id"),
            CONSTRAINT "FK_ScepEndpoints_CertificateTemplates"
                FOREIGN KEY ("TemplateId") REFERENCES "CertificateTemplates" ("Id")
                ON DELETE RESTRICT,
            CONSTRAINT "FK_ScepEndpoints_CertificateAuthorities"
                FOREIGN KEY ("IssuingCaId") REFERENCES "CertificateAuthorities" ("Id")
                ON DELETE RESTRICT
        );
    END IF;

    -- Unique index on Slug (case-insensitive via lower() is enforced in application code)
    IF NOT EXISTS (
        SELECT 1 FROM pg_indexes
        WHERE tablename = 'ScepEndpoints' AND indexname = 'IX_ScepEndpoints_Slug'
    ) THEN
        CREATE UNIQUE INDEX "IX_ScepEndpoints_Slug" ON "ScepEndpoints" ("Slug");
    END IF;

    -- FK index on TemplateId
    IF NOT EXISTS (
        SELECT 1 FROM pg_indexes
        WHERE tablename = 'ScepEndpoints' AND indexname = 'IX_ScepEndpoints_TemplateId'
    ) THEN
        CREATE INDEX "IX_ScepEndpoints_TemplateId" ON "ScepEndpoints" ("TemplateId");
    END IF;

    -- FK index on IssuingCaId
    IF NOT EXISTS (
        SELECT 1 FROM pg_indexes
        WHERE tablename = 'ScepEndpoints' AND indexname = 'IX_ScepEndpoints_IssuingCaId'
    ) THEN
        CREATE INDEX "IX_ScepEndpoints_IssuingCaId" ON "ScepEndpoints" ("IssuingCaId");
    END IF;

    -- ── ScepChallenges: add ScepEndpointId column ──────────────────────────
    IF NOT EXISTS (
        SELECT 1 FROM information_schema.columns
        WHERE table_name = 'ScepChallenges' AND column_name = 'ScepEndpointId'
    ) THEN
        ALTER TABLE "ScepChallenges"
            ADD COLUMN "ScepEndpointId" uuid NULL;

        ALTER TABLE "ScepChallenges"
            ADD CONSTRAINT "FK_ScepChallenges_ScepEndpoints"
            FOREIGN KEY ("ScepEndpointId") REFERENCES "ScepEndpoints" ("Id")
            ON DELETE SET NULL;

        CREATE INDEX "IX_ScepChallenges_ScepEndpointId"
            ON "ScepChallenges" ("ScepEndpointId");
    END IF;
END $$;
""");

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder) =>
        migrationBuilder.Sql("""

DO $$
BEGIN
    -- Remove ScepEndpointId FK and column from ScepChallenges
    IF EXISTS (
        SELECT 1 FROM information_schema.table_constraints
        WHERE constraint_name = 'FK_ScepChallenges_ScepEndpoints'
          AND table_name = 'ScepChallenges'
    ) THEN
        ALTER TABLE "ScepChallenges"
            DROP CONSTRAINT "FK_ScepChallenges_ScepEndpoints";
    END IF;

    IF EXISTS (
        SELECT 1 FROM information_schema.columns
        WHERE table_name = 'ScepChallenges' AND column_name = 'ScepEndpointId'
    ) THEN
        ALTER TABLE "ScepChallenges" DROP COLUMN "ScepEndpointId";
    END IF;

    -- Drop ScepEndpoints table
    DROP TABLE IF EXISTS "ScepEndpoints";
END $$;
""");

    /// <inheritdoc />
    protected override void BuildTargetModel(ModelBuilder modelBuilder) { }
}
