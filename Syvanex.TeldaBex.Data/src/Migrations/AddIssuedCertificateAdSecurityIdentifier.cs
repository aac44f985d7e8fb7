/*
 * Adds a nullable AdSecurityIdentifier column to IssuedCertificates and drops it on rollback. IF
 * NOT EXISTS and IF EXISTS let either direction run again without error.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Syvanex.TeldaBex.Data.Migrations;

[DbContext(typeof(TeldaBexDbContext))]
[Migration("20260924010000_AddIssuedCertificateAdSecurityIdentifier")]
public class AddIssuedCertificateAdSecurityIdentifier : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The 64-character width matches the Devices column of the same name, so a value that fits
        // one fits the other.
        migrationBuilder.Sql("""
            ALTER TABLE "IssuedCertificates" ADD COLUMN IF NOT EXISTS "AdSecurityIdentifier" character varying(64);
            """);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql("ALTER TABLE \"IssuedCertificates\" DROP COLUMN IF EXISTS \"AdSecurityIdentifier\";");
    }

    protected override void BuildTargetModel(ModelBuilder modelBuilder) { }
}
