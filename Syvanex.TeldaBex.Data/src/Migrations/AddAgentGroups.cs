/*
 * Adds device groups. AgentGroups holds group records with template references, a priority and an
 * enrollment switch. AgentGroupRules holds ordered match conditions that belong to a group.
 * Devices gets GroupId and GroupAssignmentMode columns. Up runs one PL/pgSQL block that creates
 * each table, column, index and constraint only if the catalog shows it missing. Down drops them
 * in reverse order with matching existence checks, so both directions can be re-run.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Syvanex.TeldaBex.Data.Migrations;

/// <summary>
/// Creates the AgentGroups and AgentGroupRules tables and adds GroupId /
/// GroupAssignmentMode to Devices. All changes use IF NOT EXISTS guards so the
/// migration is safe to re-apply.
/// </summary>
[DbContext(typeof(TeldaBexDbContext))]
[Migration("20260617000000_AddAgentGroups")]
public class AddAgentGroups : Migration
{
    /// <summary>
    /// Group names are unique through IX_AgentGroups_Name, so inserting a second group with the
    /// same name fails. Groups are also indexed by Priority, and rules by (GroupId, SortOrder).
    /// CreatedAt and UpdatedAt here are timestamp without time zone and have no default, so inserts
    /// must supply both.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Creation order follows the foreign keys: AgentGroups must exist before AgentGroupRules
        // and the Devices constraint can refer to it. Deleting a group deletes its rules (CASCADE)
        // and keeps its devices, with their GroupId set to null (SET NULL). Existing devices start
        // with a null GroupId and GroupAssignmentMode 'None'. New groups default to Priority 100
        // with enrollment enabled, and new rules default to SortOrder 0. MachineTemplateId and
        // UserTemplateId carry no foreign key, so the database does not check what they refer to.
        migrationBuilder.Sql(@"
DO $$
BEGIN
    -- ── AgentGroups table ─────────────────────────────────────────────────
    IF NOT EXISTS (
        SELECT 1 FROM information_schema.tables
        WHERE table_name = 'AgentGroups'
    ) THEN
        CREATE TABLE ""AgentGroups"" (
            ""Id""                uuid         NOT NULL,
            ""Name""              varchar(200) NOT NULL,
            ""Description""       varchar(1000),
            ""MachineTemplateId"" uuid,
            ""UserTemplateId""    uuid,
            ""Priority""          int          NOT NULL DEFAULT 100,
            ""EnrollmentEnabled"" boolean      NOT NULL DEFAULT true,
            ""CreatedAt""         timestamp    NOT NULL,
            ""UpdatedAt""         timestamp    NOT NULL,
            CONSTRAINT ""PK_AgentGroups"" PRIMARY KEY (""Id"")
        );
    END IF;

    IF NOT EXISTS (
        SELECT 1 FROM pg_indexes WHERE tablename = 'AgentGroups' AND indexname = 'IX_AgentGroups_Name'
    ) THEN
        CREATE UNIQUE INDEX ""IX_AgentGroups_Name"" ON ""AgentGroups"" (""Name"");
    END IF;

    IF NOT EXISTS (
        SELECT 1 FROM pg_indexes WHERE tablename = 'AgentGroups' AND indexname = 'IX_AgentGroups_Priority'
    ) THEN
        CREATE INDEX ""IX_AgentGroups_Priority"" ON ""AgentGroups"" (""Priority"");
    END IF;

    -- ── AgentGroupRules table ─────────────────────────────────────────────
    IF NOT EXISTS (
        SELECT 1 FROM information_schema.tables
        WHERE table_name = 'AgentGroupRules'
    ) THEN
        CREATE TABLE ""AgentGroupRules"" (
            ""Id""          uuid         NOT NULL,
            ""GroupId""     uuid         NOT NULL,
            ""Field""       varchar(50)  NOT NULL,
            ""Operator""    varchar(50)  NOT NULL,
            ""Value""       varchar(500) NOT NULL,
            ""CombineWith"" varchar(20)  NOT NULL,
            ""SortOrder""   int          NOT NULL DEFAULT 0,
            CONSTRAINT ""PK_AgentGroupRules"" PRIMARY KEY (""Id""),
            CONSTRAINT ""FK_AgentGroupRules_AgentGroups_GroupId""
                FOREIGN KEY (""GroupId"") REFERENCES ""AgentGroups"" (""Id"") ON DELETE CASCADE
        );
    END IF;

    IF NOT EXISTS (
        SELECT 1 FROM pg_indexes WHERE tablename = 'AgentGroupRules' AND indexname = 'IX_AgentGroupRules_GroupId'
    ) THEN
        CREATE INDEX ""IX_AgentGroupRules_GroupId"" ON ""AgentGroupRules"" (""GroupId"");
    END IF;

    IF NOT EXISTS (
        SELECT 1 FROM pg_indexes WHERE tablename = 'AgentGroupRules' AND indexname = 'IX_AgentGroupRules_GroupId_SortOrder'
    ) THEN
        CREATE INDEX ""IX_AgentGroupRules_GroupId_SortOrder"" ON ""AgentGroupRules"" (""GroupId"", ""SortOrder"");
    END IF;

    -- ── Devices.GroupId ───────────────────────────────────────────────────
    IF NOT EXISTS (
        SELECT 1 FROM information_schema.columns
        WHERE table_name = 'Devices' AND column_name = 'GroupId'
    ) THEN
        ALTER TABLE ""Devices"" ADD COLUMN ""GroupId"" uuid;
    END IF;

    IF NOT EXISTS (
        SELECT 1 FROM information_schema.table_constraints
        WHERE constraint_name = 'FK_Devices_AgentGroups_GroupId'
    ) THEN
        ALTER TABLE ""Devices""
            ADD CONSTRAINT ""FK_Devices_AgentGroups_GroupId""
            FOREIGN KEY (""GroupId"") REFERENCES ""AgentGroups"" (""Id"") ON DELETE SET NULL;
    END IF;

    IF NOT EXISTS (
        SELECT 1 FROM pg_indexes WHERE tablename = 'Devices' AND indexname = 'IX_Devices_GroupId'
    ) THEN
        CREATE INDEX ""IX_Devices_GroupId"" ON ""Devices"" (""GroupId"");
    END IF;

    -- ── Devices.GroupAssignmentMode ───────────────────────────────────────
    IF NOT EXISTS (
        SELECT 1 FROM information_schema.columns
        WHERE table_name = 'Devices' AND column_name = 'GroupAssignmentMode'
    ) THEN
        ALTER TABLE ""Devices""
            ADD COLUMN ""GroupAssignmentMode"" varchar(20) NOT NULL DEFAULT 'None';
    END IF;

    IF NOT EXISTS (
        SELECT 1 FROM pg_indexes WHERE tablename = 'Devices' AND indexname = 'IX_Devices_GroupAssignmentMode'
    ) THEN
        CREATE INDEX ""IX_Devices_GroupAssignmentMode"" ON ""Devices"" (""GroupAssignmentMode"");
    END IF;
END $$;
");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The Devices foreign key is removed before its column and before AgentGroups.
        // AgentGroupRules is dropped before AgentGroups because its foreign key references that
        // table. Each drop is guarded, so a partly rolled back database can be rolled back again.
        // Dropping each table also removes its own indexes.
        migrationBuilder.Sql(@"
DO $$
BEGIN
    IF EXISTS (SELECT 1 FROM information_schema.table_constraints WHERE constraint_name = 'FK_Devices_AgentGroups_GroupId') THEN
        ALTER TABLE ""Devices"" DROP CONSTRAINT ""FK_Devices_AgentGroups_GroupId"";
    END IF;
    IF EXISTS (SELECT 1 FROM pg_indexes WHERE tablename = 'Devices' AND indexname = 'IX_Devices_GroupId') THEN
        DROP INDEX ""IX_Devices_GroupId"";
    END IF;
    IF EXISTS (SELECT 1 FROM pg_indexes WHERE tablename = 'Devices' AND indexname = 'IX_Devices_GroupAssignmentMode') THEN
        DROP INDEX ""IX_Devices_GroupAssignmentMode"";
    END IF;
    IF EXISTS (SELECT 1 FROM information_schema.columns WHERE table_name = 'Devices' AND column_name = 'GroupId') THEN
        ALTER TABLE ""Devices"" DROP COLUMN ""GroupId"";
    END IF;
    IF EXISTS (SELECT 1 FROM information_schema.columns WHERE table_name = 'Devices' AND column_name = 'GroupAssignmentMode') THEN
        ALTER TABLE ""Devices"" DROP COLUMN ""GroupAssignmentMode"";
    END IF;
    IF EXISTS (SELECT 1 FROM information_schema.tables WHERE table_name = 'AgentGroupRules') THEN
        DROP TABLE ""AgentGroupRules"";
    END IF;
    IF EXISTS (SELECT 1 FROM information_schema.tables WHERE table_name = 'AgentGroups') THEN
        DROP TABLE ""AgentGroups"";
    END IF;
END $$;
");
    }

    protected override void BuildTargetModel(ModelBuilder modelBuilder)
    {
    }
}
