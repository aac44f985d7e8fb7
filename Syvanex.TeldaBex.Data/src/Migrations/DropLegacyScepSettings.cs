/*
 * Drops the ScepSettingsJson column from SystemSettings on upgrade, discarding whatever it held.
 * Rollback adds it back as nullable text.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Syvanex.TeldaBex.Data.Migrations;

[DbContext(typeof(TeldaBexDbContext))]
[Migration("20260923000000_DropLegacyScepSettings")]
public class DropLegacyScepSettings : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql(@"
ALTER TABLE ""SystemSettings"" DROP COLUMN IF EXISTS ""ScepSettingsJson"";
");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The restored column is NULL for every row. Rollback recovers the column's shape, not its
        // earlier contents.
        migrationBuilder.Sql(@"
ALTER TABLE ""SystemSettings"" ADD COLUMN IF NOT EXISTS ""ScepSettingsJson"" text;
");
    }

    protected override void BuildTargetModel(ModelBuilder modelBuilder) { }
}
