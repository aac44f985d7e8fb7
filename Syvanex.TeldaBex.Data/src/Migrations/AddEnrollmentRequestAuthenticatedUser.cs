/*
 * Adds two nullable columns to EnrollmentRequests: AuthenticatedUserSid, up to 64 characters, and
 * AuthenticatedUserAccount, up to 256. Rollback removes both.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Syvanex.TeldaBex.Data.Migrations;

[DbContext(typeof(TeldaBexDbContext))]
[Migration("20260919010000_AddEnrollmentRequestAuthenticatedUser")]
public class AddEnrollmentRequestAuthenticatedUser : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Both column clauses sit in one ALTER TABLE. The IF NOT EXISTS on each clause lets the
        // statement succeed even when only one of the two columns is already present.
        migrationBuilder.Sql("""
            ALTER TABLE "EnrollmentRequests"
                ADD COLUMN IF NOT EXISTS "AuthenticatedUserSid" character varying(64),
                ADD COLUMN IF NOT EXISTS "AuthenticatedUserAccount" character varying(256);
            """);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql("""
            ALTER TABLE "EnrollmentRequests"
                DROP COLUMN IF EXISTS "AuthenticatedUserSid",
                DROP COLUMN IF EXISTS "AuthenticatedUserAccount";
            """);
    }

    protected override void BuildTargetModel(ModelBuilder modelBuilder) { }
}
