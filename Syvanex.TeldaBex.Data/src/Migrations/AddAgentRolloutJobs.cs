/*
 * Creates the two tables behind agent rollout jobs: one row per job in AgentRolloutJobs and one
 * row per target host in AgentRolloutJobHosts, linked by AgentRolloutJobId. Up runs a single
 * PL/pgSQL DO block in which each table and index is created only when a catalog lookup finds it
 * absent. Down removes both tables, child first.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Syvanex.TeldaBex.Data.Migrations
{
    /// <summary>
    /// EF Core finds this migration through the DbContext attribute and orders it among the others
    /// by the string ID in the Migration attribute, not by file name.
    /// </summary>
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(TeldaBexDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20260807115447_AddAgentRolloutJobs")]
    public class AddAgentRolloutJobs : Migration
    {
        /// <summary>
        /// Each table is created before its indexes, and the job table before the host table,
        /// because the hosts' foreign key references AgentRolloutJobs.Id. Existence is checked by
        /// name only, so a table that already exists with different columns is left as it is.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Ids default to gen_random_uuid(), so inserts may omit them; TotalHosts starts at 0
            // and InlineCredential at false. Deleting a job row also deletes its host rows through
            // ON DELETE CASCADE. The jobs table is indexed on Status and CreatedAt, and the hosts
            // table on its job id and Status.
            migrationBuilder.Sql(@"
DO $$
BEGIN
    -- ── AgentRolloutJobs table ──────────────────────────────────────────────
    IF NOT EXISTS (
        SELECT 1 FROM information_schema.tables
        WHERE table_name = 'AgentRolloutJobs'
    ) THEN
        CREATE TABLE ""AgentRolloutJobs"" (
            ""Id""                 uuid         NOT NULL DEFAULT gen_random_uuid(),
            ""Mode""                varchar(20)  NOT NULL,
            ""Status""              varchar(20)  NOT NULL,
            ""ActorIdentity""       varchar(256) NOT NULL,
            ""CredentialId""        uuid         NULL,
            ""InlineCredential""    boolean      NOT NULL DEFAULT false,
            ""InstallTokenPrefix""  varchar(20)  NULL,
            ""CreatedAt""           timestamptz  NOT NULL DEFAULT now(),
            ""StartedAt""           timestamptz  NULL,
            ""CompletedAt""         timestamptz  NULL,
            ""TotalHosts""          integer      NOT NULL DEFAULT 0,
            CONSTRAINT ""PK_AgentRolloutJobs"" PRIMARY KEY (""Id"")
        );
    END IF;

    IF NOT EXISTS (
        SELECT 1 FROM pg_indexes
        WHERE tablename = 'AgentRolloutJobs' AND indexname = 'IX_AgentRolloutJobs_Status'
    ) THEN
        CREATE INDEX ""IX_AgentRolloutJobs_Status"" ON ""AgentRolloutJobs"" (""Status"");
    END IF;

    IF NOT EXISTS (
        SELECT 1 FROM pg_indexes
        WHERE tablename = 'AgentRolloutJobs' AND indexname = 'IX_AgentRolloutJobs_CreatedAt'
    ) THEN
        CREATE INDEX ""IX_AgentRolloutJobs_CreatedAt"" ON ""AgentRolloutJobs"" (""CreatedAt"");
    END IF;

    -- ── AgentRolloutJobHosts table ──────────────────────────────────────────
    IF NOT EXISTS (
        SELECT 1 FROM information_schema.tables
        WHERE table_name = 'AgentRolloutJobHosts'
    ) THEN
        CREATE TABLE ""AgentRolloutJobHosts"" (
            ""Id""                 uuid         NOT NULL DEFAULT gen_random_uuid(),
            ""AgentRolloutJobId""  uuid         NOT NULL,
            ""Host""                varchar(253) NOT NULL,
            ""Status""              varchar(20)  NOT NULL,
            ""PreflightStatus""    varchar(30)  NULL,
            ""InstalledVersion""  varchar(50)  NULL,
            ""OperatingSystem""    varchar(200) NULL,
            ""Detail""              varchar(2000) NULL,
            ""Diagnosis""           varchar(2000) NULL,
            ""MsiExitCode""        integer      NULL,
            ""Enrolled""            boolean      NULL,
            ""AttemptedAt""        timestamptz  NULL,
            CONSTRAINT ""PK_AgentRolloutJobHosts"" PRIMARY KEY (""Id""),
            CONSTRAINT ""FK_AgentRolloutJobHosts_AgentRolloutJobs_AgentRolloutJobId""
                FOREIGN KEY (""AgentRolloutJobId"") REFERENCES ""AgentRolloutJobs"" (""Id"") ON DELETE CASCADE
        );
    END IF;

    IF NOT EXISTS (
        SELECT 1 FROM pg_indexes
        WHERE tablename = 'AgentRolloutJobHosts' AND indexname = 'IX_AgentRolloutJobHosts_AgentRolloutJobId'
    ) THEN
        CREATE INDEX ""IX_AgentRolloutJobHosts_AgentRolloutJobId""
            ON ""AgentRolloutJobHosts"" (""AgentRolloutJobId"");
    END IF;

    IF NOT EXISTS (
        SELECT 1 FROM pg_indexes
        WHERE tablename = 'AgentRolloutJobHosts' AND indexname = 'IX_AgentRolloutJobHosts_Status'
    ) THEN
        CREATE INDEX ""IX_AgentRolloutJobHosts_Status"" ON ""AgentRolloutJobHosts"" (""Status"");
    END IF;
END
$$;");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // AgentRolloutJobHosts is dropped first because its foreign key depends on
            // AgentRolloutJobs; with the order reversed and no CASCADE, the drop of the jobs table
            // would fail. IF EXISTS lets Down run where either table is already gone.
            migrationBuilder.Sql(@"
DROP TABLE IF EXISTS ""AgentRolloutJobHosts"";
DROP TABLE IF EXISTS ""AgentRolloutJobs"";");
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
        }
    }
}
