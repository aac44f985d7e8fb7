/*
 * Adds a nullable AdSecurityIdentifier column of up to 64 characters to Devices and drops it on
 * rollback. The guard looks up information_schema.columns by table and column name. A database
 * that already has the column, or already lacks it when rolling back, is left unchanged.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Syvanex.TeldaBex.Data.Migrations;

[DbContext(typeof(TeldaBexDbContext))]
[Migration("20260919000000_AddDeviceAdSecurityIdentifier")]
public class AddDeviceAdSecurityIdentifier : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql(@"
DO $$
BEGIN
    IF NOT EXISTS (SELECT 1 FROM information_schema.columns
                   WHERE table_name='Devices' AND column_name='AdSecurityIdentifier') THEN
        ALTER TABLE ""Devices"" ADD COLUMN ""AdSecurityIdentifier"" character varying(64) NULL;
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
               WHERE table_name='Devices' AND column_name='AdSecurityIdentifier') THEN
        ALTER TABLE ""Devices"" DROP COLUMN ""AdSecurityIdentifier"";
    END IF;
END
$$;
");
    }

    protected override void BuildTargetModel(ModelBuilder modelBuilder) { }
}
