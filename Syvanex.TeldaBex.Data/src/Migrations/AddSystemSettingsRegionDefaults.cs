/*
 * Adds four nullable columns for regional display defaults to SystemSettings, and rollback drops
 * them in reverse order of creation. Each statement is guarded on its own, so a database that
 * already has some of the columns still gets the rest.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Syvanex.TeldaBex.Data.Migrations;

[DbContext(typeof(TeldaBexDbContext))]
[Migration("20261007000000_AddSystemSettingsRegionDefaults")]
public class AddSystemSettingsRegionDefaults : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql("""
            ALTER TABLE "SystemSettings" ADD COLUMN IF NOT EXISTS "TimeZoneId" character varying(100);
            ALTER TABLE "SystemSettings" ADD COLUMN IF NOT EXISTS "DateLocale" character varying(35);
            ALTER TABLE "SystemSettings" ADD COLUMN IF NOT EXISTS "DateFormat" character varying(20);
            ALTER TABLE "SystemSettings" ADD COLUMN IF NOT EXISTS "TimeFormat" character varying(5);
            """);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql("""
            ALTER TABLE "SystemSettings" DROP COLUMN IF EXISTS "TimeFormat";
            ALTER TABLE "SystemSettings" DROP COLUMN IF EXISTS "DateFormat";
            ALTER TABLE "SystemSettings" DROP COLUMN IF EXISTS "DateLocale";
            ALTER TABLE "SystemSettings" DROP COLUMN IF EXISTS "TimeZoneId";
            """);
    }

    protected override void BuildTargetModel(ModelBuilder modelBuilder) { }
}
