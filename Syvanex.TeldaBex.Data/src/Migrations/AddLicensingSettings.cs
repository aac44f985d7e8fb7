/*
 * Adds a nullable jsonb column, LicensingSettingsJson, to SystemSettings and drops it on
 * downgrade.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Syvanex.TeldaBex.Data.Migrations;

/// <summary>
/// Adds the jsonb column for per-environment licensing settings.
/// Nullable so existing SystemSettings rows keep null.
/// </summary>
[DbContext(typeof(TeldaBexDbContext))]
[Migration("20260718000000_AddLicensingSettings")]
public class AddLicensingSettings : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The column has no default, so existing settings rows hold null. Because the type is
        // jsonb, PostgreSQL rejects any written text that is not valid JSON.
        migrationBuilder.Sql("""
            DO $$
            BEGIN
                IF NOT EXISTS (SELECT 1 FROM information_schema.columns
                               WHERE table_name='SystemSettings' AND column_name='LicensingSettingsJson') THEN
                    ALTER TABLE "SystemSettings" ADD COLUMN "LicensingSettingsJson" jsonb;
                END IF;
            END
            $$;
            """);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // DROP COLUMN IF EXISTS does its own check, so this statement needs no DO block and does
        // nothing when the column is gone.
        migrationBuilder.Sql("""
            ALTER TABLE "SystemSettings" DROP COLUMN IF EXISTS "LicensingSettingsJson";
            """);
    }

    protected override void BuildTargetModel(Microsoft.EntityFrameworkCore.ModelBuilder modelBuilder) { }
}
