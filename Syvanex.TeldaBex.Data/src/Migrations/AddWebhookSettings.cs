/*
 * Adds a nullable jsonb column, WebhookSettingsJson, to SystemSettings and removes it on rollback.
 * Each direction first checks information_schema, so it does nothing when the column is already in
 * the wanted state.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Syvanex.TeldaBex.Data.Migrations
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(TeldaBexDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20260822000000_AddWebhookSettings")]
    public class AddWebhookSettings : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // With no default, every existing settings row reads NULL until webhook settings are
            // written into it.
            migrationBuilder.Sql(@"
DO $$
BEGIN
    IF NOT EXISTS (SELECT 1 FROM information_schema.columns
                   WHERE table_name='SystemSettings' AND column_name='WebhookSettingsJson') THEN
        ALTER TABLE ""SystemSettings"" ADD COLUMN ""WebhookSettingsJson"" jsonb;
    END IF;
END
$$;
");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards whatever webhook settings it held.
            migrationBuilder.Sql(@"
DO $$
BEGIN
    IF EXISTS (SELECT 1 FROM information_schema.columns
               WHERE table_name='SystemSettings' AND column_name='WebhookSettingsJson') THEN
        ALTER TABLE ""SystemSettings"" DROP COLUMN ""WebhookSettingsJson"";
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
