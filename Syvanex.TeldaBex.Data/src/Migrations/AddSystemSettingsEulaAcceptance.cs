/*
 * Adds three nullable columns to SystemSettings that record an acceptance: a version string up to
 * 20 characters, a timestamp, and who accepted, up to 256 characters. Rollback drops them in
 * reverse order.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Syvanex.TeldaBex.Data.Migrations;

[DbContext(typeof(TeldaBexDbContext))]
[Migration("20261011000000_AddSystemSettingsEulaAcceptance")]
public class AddSystemSettingsEulaAcceptance : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql("""
            ALTER TABLE "SystemSettings" ADD COLUMN IF NOT EXISTS "EulaAcceptedVersion" character varying(20);
            ALTER TABLE "SystemSettings" ADD COLUMN IF NOT EXISTS "EulaAcceptedAtUtc" timestamp with time zone;
            ALTER TABLE "SystemSettings" ADD COLUMN IF NOT EXISTS "EulaAcceptedBy" character varying(256);
            """);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql("""
            ALTER TABLE "SystemSettings" DROP COLUMN IF EXISTS "EulaAcceptedBy";
            ALTER TABLE "SystemSettings" DROP COLUMN IF EXISTS "EulaAcceptedAtUtc";
            ALTER TABLE "SystemSettings" DROP COLUMN IF EXISTS "EulaAcceptedVersion";
            """);
    }

    protected override void BuildTargetModel(ModelBuilder modelBuilder) { }
}
