/*
 * Adds MfaTrustVersion to AdminUsers (integer, default 0) and MfaTrustBrowserEnabled to
 * SystemSettings (boolean, default TRUE), both NOT NULL. Rollback drops them in reverse order.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Syvanex.TeldaBex.Data.Migrations;

[DbContext(typeof(TeldaBexDbContext))]
[Migration("20261104000000_AddMfaTrustedBrowser")]
public class AddMfaTrustedBrowser : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql(
            """
            ALTER TABLE "AdminUsers"     ADD COLUMN IF NOT EXISTS "MfaTrustVersion"        integer NOT NULL DEFAULT 0;
            ALTER TABLE "SystemSettings" ADD COLUMN IF NOT EXISTS "MfaTrustBrowserEnabled" boolean NOT NULL DEFAULT TRUE;
            """);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql(
            """
            ALTER TABLE "SystemSettings" DROP COLUMN IF EXISTS "MfaTrustBrowserEnabled";
            ALTER TABLE "AdminUsers"     DROP COLUMN IF EXISTS "MfaTrustVersion";
            """);
    }

    protected override void BuildTargetModel(ModelBuilder modelBuilder) { }
}
