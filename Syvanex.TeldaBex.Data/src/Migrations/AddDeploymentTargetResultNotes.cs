/*
 * Adds an optional Notes column of up to 4000 characters to the existing DeploymentTargetResults
 * table, and removes it on rollback.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Syvanex.TeldaBex.Data.Migrations
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(TeldaBexDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20260807140000_AddDeploymentTargetResultNotes")]
    public class AddDeploymentTargetResultNotes : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The information_schema lookup makes Up do nothing when Notes is already present;
            // existing rows get NULL.
            migrationBuilder.Sql(@"
DO $$
BEGIN
    IF NOT EXISTS (
        SELECT 1 FROM information_schema.columns
        WHERE table_name = 'DeploymentTargetResults' AND column_name = 'Notes'
    ) THEN
        ALTER TABLE ""DeploymentTargetResults"" ADD COLUMN ""Notes"" varchar(4000) NULL;
    END IF;
END
$$;");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // DROP COLUMN IF EXISTS applies the same guard in a single statement, so no DO block
            // is needed here.
            migrationBuilder.Sql(@"ALTER TABLE ""DeploymentTargetResults"" DROP COLUMN IF EXISTS ""Notes"";");
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
        }
    }
}
