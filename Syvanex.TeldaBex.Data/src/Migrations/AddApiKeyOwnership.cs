/*
 * Adds nullable uuid columns that tie enrollment requests (ApiKeyId) and devices
 * (RegisteredByApiKeyId) to an API key id. Rollback drops both.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Syvanex.TeldaBex.Data.Migrations;

[DbContext(typeof(TeldaBexDbContext))]
[Migration("20260930000000_AddApiKeyOwnership")]
public class AddApiKeyOwnership : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The columns carry no constraint, so any uuid or NULL is accepted, and existing rows
        // start as NULL.
        migrationBuilder.Sql("""
            ALTER TABLE "EnrollmentRequests" ADD COLUMN IF NOT EXISTS "ApiKeyId" uuid;
            ALTER TABLE "Devices" ADD COLUMN IF NOT EXISTS "RegisteredByApiKeyId" uuid;
            """);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql("""
            ALTER TABLE "EnrollmentRequests" DROP COLUMN IF EXISTS "ApiKeyId";
            ALTER TABLE "Devices" DROP COLUMN IF EXISTS "RegisteredByApiKeyId";
            """);
    }

    protected override void BuildTargetModel(ModelBuilder modelBuilder) { }
}
