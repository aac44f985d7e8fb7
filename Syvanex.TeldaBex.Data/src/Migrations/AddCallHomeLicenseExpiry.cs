/*
 * Adds one nullable timestamptz column, CallHomeLicenseExpiresAt, to LicenseRecords and drops it
 * on downgrade. Up checks information_schema.columns and Down uses DROP COLUMN IF EXISTS, so both
 * can be rerun.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Syvanex.TeldaBex.Data.Migrations;

/// <summary>
/// Adds LicenseRecords.CallHomeLicenseExpiresAt — the license expiry reported
/// by call-home.  Nullable so existing rows remain in the state written by
/// AddLicenseCallHomeState.
/// </summary>
[DbContext(typeof(TeldaBexDbContext))]
[Migration("20260728000000_AddCallHomeLicenseExpiry")]
public class AddCallHomeLicenseExpiry : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The column has no default, so every existing license row holds null in it until a value
        // is written.
        migrationBuilder.Sql("""
            DO $$
            BEGIN
                IF NOT EXISTS (SELECT 1 FROM information_schema.columns
                               WHERE table_name='LicenseRecords' AND column_name='CallHomeLicenseExpiresAt') THEN
                    ALTER TABLE "LicenseRecords" ADD COLUMN "CallHomeLicenseExpiresAt" timestamp with time zone;
                END IF;
            END
            $$;
            """);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The DO wrapper holds a single statement that already guards itself. Dropping the column
        // discards any recorded expiry times.
        migrationBuilder.Sql("""
            DO $$
            BEGIN
                ALTER TABLE "LicenseRecords" DROP COLUMN IF EXISTS "CallHomeLicenseExpiresAt";
            END
            $$;
            """);
    }

    protected override void BuildTargetModel(Microsoft.EntityFrameworkCore.ModelBuilder modelBuilder) { }
}
