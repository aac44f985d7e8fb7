/*
 * Adds a nullable DisabledAt column to AdminUsers and drops it on rollback; each direction first
 * checks information_schema, so it does nothing when the column is already in the wanted state.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Syvanex.TeldaBex.Data.Migrations
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(TeldaBexDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20260810120000_AddAdminUserDisabledAt")]
    public class AddAdminUserDisabledAt : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is timestamp without time zone, so stored values carry no offset; every
            // existing user starts with NULL.
            migrationBuilder.Sql(@"
DO $$
BEGIN
    IF NOT EXISTS (SELECT 1 FROM information_schema.columns
                   WHERE table_name='AdminUsers' AND column_name='DisabledAt') THEN
        ALTER TABLE ""AdminUsers"" ADD COLUMN ""DisabledAt"" timestamp NULL;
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
               WHERE table_name='AdminUsers' AND column_name='DisabledAt') THEN
        ALTER TABLE ""AdminUsers"" DROP COLUMN ""DisabledAt"";
    END IF;
END
$$;
");
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
        }
    }
}
