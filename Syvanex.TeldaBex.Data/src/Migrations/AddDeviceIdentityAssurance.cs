/*
 * Adds IdentityAssurance to Devices as a varchar(20) that is never null, and drops it on rollback.
 * Both steps sit behind information_schema existence checks, so either can be rerun safely.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Syvanex.TeldaBex.Data.Migrations;

[DbContext(typeof(TeldaBexDbContext))]
[Migration("20260918000000_AddDeviceIdentityAssurance")]
public class AddDeviceIdentityAssurance : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql(@"
DO $$
BEGIN
    IF NOT EXISTS (SELECT 1 FROM information_schema.columns
                   WHERE table_name='Devices' AND column_name='IdentityAssurance') THEN
        ALTER TABLE ""Devices"" ADD COLUMN ""IdentityAssurance"" character varying(20)
            NOT NULL DEFAULT 'Claimed';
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
               WHERE table_name='Devices' AND column_name='IdentityAssurance') THEN
        ALTER TABLE ""Devices"" DROP COLUMN ""IdentityAssurance"";
    END IF;
END
$$;
");
    }

    protected override void BuildTargetModel(ModelBuilder modelBuilder) { }
}
