/*
 * Creates or brings up to date three tables: deployment targets tied to either a public or an
 * issued certificate, deployment runs for those certificates, and per-target results that belong
 * to a run. Up sends one PL/pgSQL DO block to PostgreSQL. Every table, column, index and foreign
 * key in it is created only after a catalog lookup finds it absent, so a database that already
 * holds an older form of these tables gains just what it lacks. Down drops all three tables,
 * results first. The SQL text is the whole migration and no C# state is shared.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Syvanex.TeldaBex.Data.Migrations
{
    /// <summary>
    /// EF Core finds this migration through the DbContext attribute and orders it among the others
    /// by the id in the Migration attribute, whose leading timestamp places it before the later
    /// steps.
    /// </summary>
    [DbContext(typeof(TeldaBexDbContext))]
    [Migration("20260620000000_AddDeploymentTargetsV2")]
    public class AddDeploymentTargetsV2 : Migration
    {
        /// <summary>
        /// Each section first creates its table with the full column set, then adds columns one by
        /// one for a table that existed earlier with fewer. On a fresh database those column checks
        /// find the columns already present and do nothing. New NOT NULL columns carry defaults, so
        /// adding them to a filled table succeeds: UpdatedAt becomes the migration time in every
        /// old row and Trigger becomes 'Manual'. Ids default to gen_random_uuid(), so inserts may
        /// omit them. The timestamp columns have no time zone, so now() is stored as local time in
        /// the session's time zone.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The whole block runs as one statement, so any unhandled error rolls all of it back.
            // Each inner BEGIN … EXCEPTION WHEN others THEN NULL block catches every error from
            // its single ALTER and undoes only that ALTER, letting the rest continue. For example,
            // widening CertificateThumbprint from varchar(64) to varchar(128) goes through, and if
            // that ALTER fails the block moves on unchanged. Foreign keys to PublicCertificates
            // and IssuedCertificates are added only when that table exists. ON DELETE CASCADE
            // removes a certificate's targets and runs with it, and each run's results follow
            // through their own cascading key.
            migrationBuilder.Sql(@"DO $$
BEGIN

-- ─────────────────────────────────────────────────────────────────
-- DeploymentTargets
-- ─────────────────────────────────────────────────────────────────

IF NOT EXISTS (
    SELECT 1 FROM information_schema.tables
    WHERE table_name = 'DeploymentTargets'
) THEN
    CREATE TABLE ""DeploymentTargets"" (
        ""Id""                       uuid         NOT NULL DEFAULT gen_random_uuid(),
        ""PublicCertificateId""       uuid         NULL,
        ""IssuedCertificateId""       uuid         NULL,
        ""Name""                     varchar(200) NOT NULL,
        ""Type""                     varchar(30)  NOT NULL DEFAULT 'Iis',
        ""ConfigJson""               text         NOT NULL DEFAULT '',
        ""IsEnabled""                boolean      NOT NULL DEFAULT true,
        ""LastStatus""               varchar(30)  NOT NULL DEFAULT 'PendingVerification',
        ""LastDeployedAt""            timestamp    NULL,
        ""LastDeployedThumbprint""    varchar(128) NULL,
        ""CreatedAt""                timestamp    NOT NULL DEFAULT now(),
        ""UpdatedAt""                timestamp    NOT NULL DEFAULT now(),
        CONSTRAINT ""PK_DeploymentTargets"" PRIMARY KEY (""Id"")
    );
END IF;

-- Add new columns if table already exists from a prior migration
IF NOT EXISTS (
    SELECT 1 FROM information_schema.columns
    WHERE table_name = 'DeploymentTargets' AND column_name = 'IssuedCertificateId'
) THEN
    ALTER TABLE ""DeploymentTargets"" ADD COLUMN ""IssuedCertificateId"" uuid NULL;
END IF;

IF NOT EXISTS (
    SELECT 1 FROM information_schema.columns
    WHERE table_name = 'DeploymentTargets' AND column_name = 'LastDeployedThumbprint'
) THEN
    ALTER TABLE ""DeploymentTargets"" ADD COLUMN ""LastDeployedThumbprint"" varchar(128) NULL;
END IF;

IF NOT EXISTS (
    SELECT 1 FROM information_schema.columns
    WHERE table_name = 'DeploymentTargets' AND column_name = 'UpdatedAt'
) THEN
    ALTER TABLE ""DeploymentTargets"" ADD COLUMN ""UpdatedAt"" timestamp NOT NULL DEFAULT now();
END IF;

-- Make PublicCertificateId nullable if it wasn't already
BEGIN
    ALTER TABLE ""DeploymentTargets"" ALTER COLUMN ""PublicCertificateId"" DROP NOT NULL;
EXCEPTION WHEN others THEN NULL;
END;

-- Indexes
IF NOT EXISTS (
    SELECT 1 FROM pg_indexes
    WHERE tablename = 'DeploymentTargets' AND indexname = 'IX_DeploymentTargets_PublicCertificateId'
) THEN
    CREATE INDEX ""IX_DeploymentTargets_PublicCertificateId""
        ON ""DeploymentTargets"" (""PublicCertificateId"");
END IF;

IF NOT EXISTS (
    SELECT 1 FROM pg_indexes
    WHERE tablename = 'DeploymentTargets' AND indexname = 'IX_DeploymentTargets_IssuedCertificateId'
) THEN
    CREATE INDEX ""IX_DeploymentTargets_IssuedCertificateId""
        ON ""DeploymentTargets"" (""IssuedCertificateId"");
END IF;

-- FK to PublicCertificates
IF NOT EXISTS (
    SELECT 1 FROM information_schema.table_constraints
    WHERE constraint_name = 'FK_DeploymentTargets_PublicCertificates_PublicCertificateId'
) THEN
    IF EXISTS (SELECT 1 FROM information_schema.tables WHERE table_name = 'PublicCertificates') THEN
        ALTER TABLE ""DeploymentTargets""
            ADD CONSTRAINT ""FK_DeploymentTargets_PublicCertificates_PublicCertificateId""
            FOREIGN KEY (""PublicCertificateId"")
            REFERENCES ""PublicCertificates"" (""Id"")
            ON DELETE CASCADE;
    END IF;
END IF;

-- FK to IssuedCertificates
IF NOT EXISTS (
    SELECT 1 FROM information_schema.table_constraints
    WHERE constraint_name = 'FK_DeploymentTargets_IssuedCertificates_IssuedCertificateId'
) THEN
    IF EXISTS (SELECT 1 FROM information_schema.tables WHERE table_name = 'IssuedCertificates') THEN
        ALTER TABLE ""DeploymentTargets""
            ADD CONSTRAINT ""FK_DeploymentTargets_IssuedCertificates_IssuedCertificateId""
            FOREIGN KEY (""IssuedCertificateId"")
            REFERENCES ""IssuedCertificates"" (""Id"")
            ON DELETE CASCADE;
    END IF;
END IF;

-- ─────────────────────────────────────────────────────────────────
-- DeploymentRuns
-- ─────────────────────────────────────────────────────────────────

IF NOT EXISTS (
    SELECT 1 FROM information_schema.tables
    WHERE table_name = 'DeploymentRuns'
) THEN
    CREATE TABLE ""DeploymentRuns"" (
        ""Id""                     uuid         NOT NULL DEFAULT gen_random_uuid(),
        ""PublicCertificateId""     uuid         NULL,
        ""IssuedCertificateId""     uuid         NULL,
        ""StartedAt""              timestamp    NOT NULL DEFAULT now(),
        ""CompletedAt""            timestamp    NULL,
        ""Succeeded""              boolean      NOT NULL DEFAULT false,
        ""Trigger""                varchar(30)  NOT NULL DEFAULT 'Manual',
        ""Notes""                  varchar(2000) NULL,
        ""CertificateThumbprint""  varchar(128) NOT NULL DEFAULT '',
        CONSTRAINT ""PK_DeploymentRuns"" PRIMARY KEY (""Id"")
    );
END IF;

IF NOT EXISTS (
    SELECT 1 FROM information_schema.columns
    WHERE table_name = 'DeploymentRuns' AND column_name = 'IssuedCertificateId'
) THEN
    ALTER TABLE ""DeploymentRuns"" ADD COLUMN ""IssuedCertificateId"" uuid NULL;
END IF;

IF NOT EXISTS (
    SELECT 1 FROM information_schema.columns
    WHERE table_name = 'DeploymentRuns' AND column_name = 'Trigger'
) THEN
    ALTER TABLE ""DeploymentRuns"" ADD COLUMN ""Trigger"" varchar(30) NOT NULL DEFAULT 'Manual';
END IF;

BEGIN
    ALTER TABLE ""DeploymentRuns"" ALTER COLUMN ""PublicCertificateId"" DROP NOT NULL;
EXCEPTION WHEN others THEN NULL;
END;

-- Extend thumbprint column if it was previously too short
BEGIN
    ALTER TABLE ""DeploymentRuns"" ALTER COLUMN ""CertificateThumbprint"" TYPE varchar(128);
EXCEPTION WHEN others THEN NULL;
END;

IF NOT EXISTS (
    SELECT 1 FROM pg_indexes
    WHERE tablename = 'DeploymentRuns' AND indexname = 'IX_DeploymentRuns_PublicCertificateId'
) THEN
    CREATE INDEX ""IX_DeploymentRuns_PublicCertificateId""
        ON ""DeploymentRuns"" (""PublicCertificateId"");
END IF;

IF NOT EXISTS (
    SELECT 1 FROM pg_indexes
    WHERE tablename = 'DeploymentRuns' AND indexname = 'IX_DeploymentRuns_IssuedCertificateId'
) THEN
    CREATE INDEX ""IX_DeploymentRuns_IssuedCertificateId""
        ON ""DeploymentRuns"" (""IssuedCertificateId"");
END IF;

IF NOT EXISTS (
    SELECT 1 FROM pg_indexes
    WHERE tablename = 'DeploymentRuns' AND indexname = 'IX_DeploymentRuns_StartedAt'
) THEN
    CREATE INDEX ""IX_DeploymentRuns_StartedAt""
        ON ""DeploymentRuns"" (""StartedAt"");
END IF;

IF NOT EXISTS (
    SELECT 1 FROM information_schema.table_constraints
    WHERE constraint_name = 'FK_DeploymentRuns_PublicCertificates_PublicCertificateId'
) THEN
    IF EXISTS (SELECT 1 FROM information_schema.tables WHERE table_name = 'PublicCertificates') THEN
        ALTER TABLE ""DeploymentRuns""
            ADD CONSTRAINT ""FK_DeploymentRuns_PublicCertificates_PublicCertificateId""
            FOREIGN KEY (""PublicCertificateId"")
            REFERENCES ""PublicCertificates"" (""Id"")
            ON DELETE CASCADE;
    END IF;
END IF;

IF NOT EXISTS (
    SELECT 1 FROM information_schema.table_constraints
    WHERE constraint_name = 'FK_DeploymentRuns_IssuedCertificates_IssuedCertificateId'
) THEN
    IF EXISTS (SELECT 1 FROM information_schema.tables WHERE table_name = 'IssuedCertificates') THEN
        ALTER TABLE ""DeploymentRuns""
            ADD CONSTRAINT ""FK_DeploymentRuns_IssuedCertificates_IssuedCertificateId""
            FOREIGN KEY (""IssuedCertificateId"")
            REFERENCES ""IssuedCertificates"" (""Id"")
            ON DELETE CASCADE;
    END IF;
END IF;

-- ─────────────────────────────────────────────────────────────────
-- DeploymentTargetResults
-- ─────────────────────────────────────────────────────────────────

IF NOT EXISTS (
    SELECT 1 FROM information_schema.tables
    WHERE table_name = 'DeploymentTargetResults'
) THEN
    CREATE TABLE ""DeploymentTargetResults"" (
        ""Id""                  uuid          NOT NULL DEFAULT gen_random_uuid(),
        ""DeploymentRunId""     uuid          NOT NULL,
        ""DeploymentTargetId""  uuid          NOT NULL,
        ""Status""              varchar(30)   NOT NULL DEFAULT 'PendingVerification',
        ""ErrorMessage""        varchar(2000) NULL,
        ""AttemptedAt""         timestamp     NOT NULL DEFAULT now(),
        ""VerifiedAt""          timestamp     NULL,
        ""RetryCount""          int           NOT NULL DEFAULT 0,
        CONSTRAINT ""PK_DeploymentTargetResults"" PRIMARY KEY (""Id""),
        CONSTRAINT ""FK_DeploymentTargetResults_DeploymentRuns_DeploymentRunId""
            FOREIGN KEY (""DeploymentRunId"")
            REFERENCES ""DeploymentRuns"" (""Id"")
            ON DELETE CASCADE
    );
END IF;

IF NOT EXISTS (
    SELECT 1 FROM pg_indexes
    WHERE tablename = 'DeploymentTargetResults' AND indexname = 'IX_DeploymentTargetResults_DeploymentRunId'
) THEN
    CREATE INDEX ""IX_DeploymentTargetResults_DeploymentRunId""
        ON ""DeploymentTargetResults"" (""DeploymentRunId"");
END IF;

END $$;");
        }

        /// <summary>
        /// Removes the three tables and every row in them, including all deployment history. IF
        /// EXISTS lets each drop pass when its table is already gone, so a partly applied Up can
        /// still be rolled back.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Order matters here. DeploymentTargetResults holds a foreign key to DeploymentRuns,
            // and PostgreSQL will not drop a table that another table still references unless
            // CASCADE is given, so the results table must go first. Indexes and constraints on
            // each table are dropped along with it.
            migrationBuilder.Sql(@"
DROP TABLE IF EXISTS ""DeploymentTargetResults"";
DROP TABLE IF EXISTS ""DeploymentRuns"";
DROP TABLE IF EXISTS ""DeploymentTargets"";
");
        }

        /// <summary>
        /// Left empty, so this migration records no target model of its own.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder) { }
    }
}
