/*
 * Adds a nullable boolean IsServerOs column to Devices and drops it on rollback.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Syvanex.TeldaBex.Data.Migrations;

[DbContext(typeof(TeldaBexDbContext))]
[Migration("20261110000000_AddDeviceIsServerOs")]
public class AddDeviceIsServerOs : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql("""
            ALTER TABLE "Devices" ADD COLUMN IF NOT EXISTS "IsServerOs" boolean NULL;
            """);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql("""
            ALTER TABLE "Devices" DROP COLUMN IF EXISTS "IsServerOs";
            """);
    }

    protected override void BuildTargetModel(ModelBuilder modelBuilder) { }
}
