/*
 * Adds a nullable InternalFqdn column to SystemSettings and drops it on rollback. IF NOT EXISTS
 * and IF EXISTS make reruns harmless.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Syvanex.TeldaBex.Data.Migrations;

[DbContext(typeof(TeldaBexDbContext))]
[Migration("20261006000000_AddSystemSettingsInternalFqdn")]
public class AddSystemSettingsInternalFqdn : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql("""
            ALTER TABLE "SystemSettings" ADD COLUMN IF NOT EXISTS "InternalFqdn" character varying(253);
            """);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql("""
            ALTER TABLE "SystemSettings" DROP COLUMN IF EXISTS "InternalFqdn";
            """);
    }

    protected override void BuildTargetModel(ModelBuilder modelBuilder) { }
}
