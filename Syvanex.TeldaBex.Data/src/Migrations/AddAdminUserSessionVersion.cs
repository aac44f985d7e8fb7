/*
 * Adds a SessionVersion integer to AdminUsers that is never null and starts at 0 for existing
 * users. Rollback drops it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Syvanex.TeldaBex.Data.Migrations;

[DbContext(typeof(TeldaBexDbContext))]
[Migration("20261103000000_AddAdminUserSessionVersion")]
public class AddAdminUserSessionVersion : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql(
            """
            ALTER TABLE "AdminUsers" ADD COLUMN IF NOT EXISTS "SessionVersion" integer NOT NULL DEFAULT 0;
            """);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql(
            """
            ALTER TABLE "AdminUsers" DROP COLUMN IF EXISTS "SessionVersion";
            """);
    }

    protected override void BuildTargetModel(ModelBuilder modelBuilder) { }
}
