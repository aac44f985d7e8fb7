/*
 * Adds a boolean AllowCertRenewal column to ScepEndpoints that is never null and defaults to true,
 * so existing endpoints get a value without a backfill. Rollback drops the column. Both directions
 * run a PL/pgSQL DO block that first checks information_schema.columns, so a repeated step against
 * a database already in the target state does nothing.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Syvanex.TeldaBex.Data.Migrations;

[DbContext(typeof(TeldaBexDbContext))]
[Migration("20260915050000_AddScepAllowCertRenewal")]
public class AddScepAllowCertRenewal : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql(@"
DO $$
BEGIN
    IF NOT EXISTS (SELECT 1 FROM information_schema.columns
                   WHERE table_name='ScepEndpoints' AND column_name='AllowCertRenewal') THEN
        ALTER TABLE ""ScepEndpoints"" ADD COLUMN ""AllowCertRenewal"" boolean NOT NULL DEFAULT true;
    END IF;
END
$$;
");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql(@"
DO $$
BEGIN
    IF EXISTS (SELECT 1 FROM information_schema.columns
               WHERE table_name='ScepEndpoints' AND column_name='AllowCertRenewal') THEN
        ALTER TABLE ""ScepEndpoints"" DROP COLUMN ""AllowCertRenewal"";
    END IF;
END
$$;
");
    }

    protected override void BuildTargetModel(ModelBuilder modelBuilder) { }
}
