/*
 * Adds a nullable jsonb column, OidcSettingsJson, to SystemSettings and removes it on rollback.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Syvanex.TeldaBex.Data.Migrations
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(TeldaBexDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20260807151000_AddOidcSettings")]
    public class AddOidcSettings : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing rows get NULL. AddSsoProviders later drops this column in its Up and
            // re-adds it empty in its Down.
            migrationBuilder.Sql(@"
DO $$
BEGIN
    IF NOT EXISTS (SELECT 1 FROM information_schema.columns
                   WHERE table_name='SystemSettings' AND column_name='OidcSettingsJson') THEN
        ALTER TABLE ""SystemSettings"" ADD COLUMN ""OidcSettingsJson"" jsonb;
    END IF;
END
$$;
");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The IF EXISTS check makes Down do nothing where the column is already absent, so it
            // can run more than once.
            migrationBuilder.Sql(@"
DO $$
BEGIN
    IF EXISTS (SELECT 1 FROM information_schema.columns
               WHERE table_name='SystemSettings' AND column_name='OidcSettingsJson') THEN
        ALTER TABLE ""SystemSettings"" DROP COLUMN ""OidcSettingsJson"";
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
