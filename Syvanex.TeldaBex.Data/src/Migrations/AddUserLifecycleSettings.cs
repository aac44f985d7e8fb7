/*
 * Adds a nullable jsonb column, UserLifecycleSettingsJson, to SystemSettings and removes it on
 * rollback.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Syvanex.TeldaBex.Data.Migrations
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(TeldaBexDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20260810121000_AddUserLifecycleSettings")]
    public class AddUserLifecycleSettings : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column has no default, so every existing settings row reads NULL until something
            // writes to it.
            migrationBuilder.Sql(@"
DO $$
BEGIN
    IF NOT EXISTS (SELECT 1 FROM information_schema.columns
                   WHERE table_name='SystemSettings' AND column_name='UserLifecycleSettingsJson') THEN
        ALTER TABLE ""SystemSettings"" ADD COLUMN ""UserLifecycleSettingsJson"" jsonb;
    END IF;
END
$$;
");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // AddSsoProviders, which sorts later by migration ID, drops this column in its Up and
            // re-adds it in its Down. The IF EXISTS guard lets this Down run whether or not the
            // column is present at that point.
            migrationBuilder.Sql(@"
DO $$
BEGIN
    IF EXISTS (SELECT 1 FROM information_schema.columns
               WHERE table_name='SystemSettings' AND column_name='UserLifecycleSettingsJson') THEN
        ALTER TABLE ""SystemSettings"" DROP COLUMN ""UserLifecycleSettingsJson"";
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
