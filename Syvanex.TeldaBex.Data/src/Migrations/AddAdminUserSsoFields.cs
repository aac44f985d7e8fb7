/*
 * Adds AuthSource and ExternalId to AdminUsers with a plain index on ExternalId, and drops both
 * columns on rollback; every step first checks the catalog.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Syvanex.TeldaBex.Data.Migrations
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(TeldaBexDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20260807150000_AddAdminUserSsoFields")]
    public class AddAdminUserSsoFields : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // AuthSource can be NOT NULL on a table that already has rows because the DEFAULT
            // fills every existing user with Local in the same statement. ExternalId stays NULL
            // for existing users. The index is not unique, so two users may share a value.
            migrationBuilder.Sql(@"
DO $$
BEGIN
    IF NOT EXISTS (SELECT 1 FROM information_schema.columns
                   WHERE table_name='AdminUsers' AND column_name='AuthSource') THEN
        ALTER TABLE ""AdminUsers"" ADD COLUMN ""AuthSource"" varchar(20) NOT NULL DEFAULT 'Local';
    END IF;

    IF NOT EXISTS (SELECT 1 FROM information_schema.columns
                   WHERE table_name='AdminUsers' AND column_name='ExternalId') THEN
        ALTER TABLE ""AdminUsers"" ADD COLUMN ""ExternalId"" varchar(256) NULL;
    END IF;

    IF NOT EXISTS (SELECT 1 FROM pg_indexes
                   WHERE tablename='AdminUsers' AND indexname='IX_AdminUsers_ExternalId') THEN
        CREATE INDEX ""IX_AdminUsers_ExternalId"" ON ""AdminUsers"" (""ExternalId"");
    END IF;
END
$$;
");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // No separate DROP INDEX is needed, because PostgreSQL drops IX_AdminUsers_ExternalId
            // together with the ExternalId column it covers.
            migrationBuilder.Sql(@"
DO $$
BEGIN
    IF EXISTS (SELECT 1 FROM information_schema.columns
               WHERE table_name='AdminUsers' AND column_name='AuthSource') THEN
        ALTER TABLE ""AdminUsers"" DROP COLUMN ""AuthSource"";
    END IF;
    IF EXISTS (SELECT 1 FROM information_schema.columns
               WHERE table_name='AdminUsers' AND column_name='ExternalId') THEN
        ALTER TABLE ""AdminUsers"" DROP COLUMN ""ExternalId"";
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
