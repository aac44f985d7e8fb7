/*
 * Adds the DeploymentTargets and SystemSettings columns the model maps but no earlier migration
 * creates, with the credential foreign key, and gives LicenseRecords.DevicePack a default of 0
 * because the model maps no DevicePack and so never writes it. Every statement is guarded, so it is safe on a
 * database that already has any of these.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Syvanex.TeldaBex.Data.Migrations;

/// <summary>
/// Its id, 20261111000000_AddUnmigratedModelColumns, sorts after 20260525000000_InitialBaseSchema
/// and 20260810130000_AddSsoProviders. EF Core applies migrations in id order, so
/// DeploymentCredentials, which InitialBaseSchema creates, already exists when the credential
/// foreign key is added here.
/// </summary>
[DbContext(typeof(TeldaBexDbContext))]
[Migration("20261111000000_AddUnmigratedModelColumns")]
public class AddUnmigratedModelColumns : Migration
{
    /// <summary>
    /// Each column is added with ADD COLUMN IF NOT EXISTS, so a rerun skips a column that is
    /// already there without comparing its type or default. The NOT NULL columns carry defaults so
    /// that rows already in DeploymentTargets and SystemSettings are filled when the column is
    /// added. For example, an existing target gets ScheduleTimeZoneId 'UTC' and
    /// ScheduleCatchUpHours 6.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The foreign key guard only checks pg_constraint for a constraint with that exact name.
        // ON DELETE SET NULL means that deleting a DeploymentCredentials row keeps its targets and
        // clears their CredentialId. The DevicePack default changes no stored value; it only
        // applies to later inserts that leave the column out.
        migrationBuilder.Sql("""
            ALTER TABLE "DeploymentTargets"
                ADD COLUMN IF NOT EXISTS "CredentialId" uuid NULL,
                ADD COLUMN IF NOT EXISTS "LastDiscoveryJson" text NULL,
                ADD COLUMN IF NOT EXISTS "ScheduleEnabled" boolean NOT NULL DEFAULT false,
                ADD COLUMN IF NOT EXISTS "ScheduleDaysOfWeekMask" integer NOT NULL DEFAULT 0,
                ADD COLUMN IF NOT EXISTS "ScheduleTimeOfDayMinutes" integer NOT NULL DEFAULT 0,
                ADD COLUMN IF NOT EXISTS "ScheduleTimeZoneId" text NOT NULL DEFAULT 'UTC',
                ADD COLUMN IF NOT EXISTS "ScheduleCatchUpHours" integer NOT NULL DEFAULT 6;
            CREATE INDEX IF NOT EXISTS "IX_DeploymentTargets_CredentialId" ON "DeploymentTargets" ("CredentialId");
            DO $$ BEGIN
                IF NOT EXISTS (SELECT 1 FROM pg_constraint WHERE conname = 'FK_DeploymentTargets_DeploymentCredentials_CredentialId') THEN
                    ALTER TABLE "DeploymentTargets" ADD CONSTRAINT "FK_DeploymentTargets_DeploymentCredentials_CredentialId"
                        FOREIGN KEY ("CredentialId") REFERENCES "DeploymentCredentials" ("Id") ON DELETE SET NULL;
                END IF;
            END $$;

            ALTER TABLE "SystemSettings"
                ADD COLUMN IF NOT EXISTS "EnforceHostHeaderPinning" boolean NOT NULL DEFAULT false,
                ADD COLUMN IF NOT EXISTS "DeviceCleanupEnabled" boolean NOT NULL DEFAULT false,
                ADD COLUMN IF NOT EXISTS "DeviceCleanupInactiveDays" integer NOT NULL DEFAULT 30,
                ADD COLUMN IF NOT EXISTS "SecuritySettingsJson" jsonb NULL,
                ADD COLUMN IF NOT EXISTS "ForwardedHeadersSettingsJson" jsonb NULL;

            ALTER TABLE "LicenseRecords" ALTER COLUMN "DevicePack" SET DEFAULT 0;
            """);
    }

    /// <summary>
    /// Undoes Up in reverse order. All values in the dropped columns are lost, and DevicePack keeps
    /// its stored values after its default is removed.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The credential constraint and index are dropped before CredentialId itself. The IF
        // EXISTS clauses let this run on a database where some of these were never added.
        migrationBuilder.Sql("""
            ALTER TABLE "LicenseRecords" ALTER COLUMN "DevicePack" DROP DEFAULT;

            ALTER TABLE "SystemSettings"
                DROP COLUMN IF EXISTS "ForwardedHeadersSettingsJson",
                DROP COLUMN IF EXISTS "SecuritySettingsJson",
                DROP COLUMN IF EXISTS "DeviceCleanupInactiveDays",
                DROP COLUMN IF EXISTS "DeviceCleanupEnabled",
                DROP COLUMN IF EXISTS "EnforceHostHeaderPinning";

            ALTER TABLE "DeploymentTargets"
                DROP CONSTRAINT IF EXISTS "FK_DeploymentTargets_DeploymentCredentials_CredentialId";
            DROP INDEX IF EXISTS "IX_DeploymentTargets_CredentialId";
            ALTER TABLE "DeploymentTargets"
                DROP COLUMN IF EXISTS "ScheduleCatchUpHours",
                DROP COLUMN IF EXISTS "ScheduleTimeZoneId",
                DROP COLUMN IF EXISTS "ScheduleTimeOfDayMinutes",
                DROP COLUMN IF EXISTS "ScheduleDaysOfWeekMask",
                DROP COLUMN IF EXISTS "ScheduleEnabled",
                DROP COLUMN IF EXISTS "LastDiscoveryJson",
                DROP COLUMN IF EXISTS "CredentialId";
            """);
    }

    protected override void BuildTargetModel(ModelBuilder modelBuilder) { }
}
