/*
 * Adds five nullable call-home columns to LicenseRecords and drops them on downgrade. Up checks
 * information_schema.columns once per column, while Down relies on PostgreSQL's DROP COLUMN IF
 * EXISTS, so both directions can be rerun.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Syvanex.TeldaBex.Data.Migrations;

/// <summary>
/// Adds the call-home state columns to LicenseRecords.  Nullable so existing
/// rows remain in "unconfigured" state.
/// </summary>
[DbContext(typeof(TeldaBexDbContext))]
[Migration("20260717000000_AddLicenseCallHomeState")]
public class AddLicenseCallHomeState : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // None of the columns has a default or NOT NULL, so existing license rows get null in all
        // five. LastCallHomeUtc is a timestamp, and the other four are unbounded text. Because
        // each column is guarded on its own, a database that already has some of them still
        // receives the rest.
        migrationBuilder.Sql("""
            DO $$
            BEGIN
                IF NOT EXISTS (SELECT 1 FROM information_schema.columns
                               WHERE table_name='LicenseRecords' AND column_name='ActivationId') THEN
                    ALTER TABLE "LicenseRecords" ADD COLUMN "ActivationId" text;
                END IF;
                IF NOT EXISTS (SELECT 1 FROM information_schema.columns
                               WHERE table_name='LicenseRecords' AND column_name='InstanceId') THEN
                    ALTER TABLE "LicenseRecords" ADD COLUMN "InstanceId" text;
                END IF;
                IF NOT EXISTS (SELECT 1 FROM information_schema.columns
                               WHERE table_name='LicenseRecords' AND column_name='LastCallHomeUtc') THEN
                    ALTER TABLE "LicenseRecords" ADD COLUMN "LastCallHomeUtc" timestamp with time zone;
                END IF;
                IF NOT EXISTS (SELECT 1 FROM information_schema.columns
                               WHERE table_name='LicenseRecords' AND column_name='CallHomeStatus') THEN
                    ALTER TABLE "LicenseRecords" ADD COLUMN "CallHomeStatus" text;
                END IF;
                IF NOT EXISTS (SELECT 1 FROM information_schema.columns
                               WHERE table_name='LicenseRecords' AND column_name='CachedAuthorizationJwt') THEN
                    ALTER TABLE "LicenseRecords" ADD COLUMN "CachedAuthorizationJwt" text;
                END IF;
            END
            $$;
            """);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Drops the columns in the same order as Up, and each statement does nothing when its
        // column is absent. The DO wrapper only groups the statements, since none of them
        // branches. Dropping discards any stored activation state and the cached JWT.
        migrationBuilder.Sql("""
            DO $$
            BEGIN
                ALTER TABLE "LicenseRecords" DROP COLUMN IF EXISTS "ActivationId";
                ALTER TABLE "LicenseRecords" DROP COLUMN IF EXISTS "InstanceId";
                ALTER TABLE "LicenseRecords" DROP COLUMN IF EXISTS "LastCallHomeUtc";
                ALTER TABLE "LicenseRecords" DROP COLUMN IF EXISTS "CallHomeStatus";
                ALTER TABLE "LicenseRecords" DROP COLUMN IF EXISTS "CachedAuthorizationJwt";
            END
            $$;
            """);
    }

    /// <summary>
    /// The body is empty, so no target model is built here.
    /// </summary>
    protected override void BuildTargetModel(Microsoft.EntityFrameworkCore.ModelBuilder modelBuilder) { }
}
