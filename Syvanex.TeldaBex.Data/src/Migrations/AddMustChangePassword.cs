/*
 * Adds the boolean AdminUsers.MustChangePassword and removes it on downgrade. Both directions are
 * guarded by an information_schema.columns lookup inside a DO block.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Syvanex.TeldaBex.Data.Migrations;

/// <summary>
/// Adds the AdminUsers.MustChangePassword column that backs the first-login
/// forced-password-change flow. Existing rows default to FALSE.
/// </summary>
[DbContext(typeof(TeldaBexDbContext))]
[Migration("20260716000000_AddMustChangePassword")]
public class AddMustChangePassword : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // NOT NULL with DEFAULT FALSE writes false into every existing admin row in the same
        // ALTER. This migration therefore turns the flag on for no current account.
        migrationBuilder.Sql("""
            DO $$
            BEGIN
                IF NOT EXISTS (SELECT 1 FROM information_schema.columns
                               WHERE table_name='AdminUsers' AND column_name='MustChangePassword') THEN
                    ALTER TABLE "AdminUsers" ADD COLUMN "MustChangePassword" boolean NOT NULL DEFAULT FALSE;
                END IF;
            END
            $$;
            """);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // A missing column is skipped, so Down can safely run twice.
        migrationBuilder.Sql("""
            DO $$
            BEGIN
                IF EXISTS (SELECT 1 FROM information_schema.columns
                           WHERE table_name='AdminUsers' AND column_name='MustChangePassword') THEN
                    ALTER TABLE "AdminUsers" DROP COLUMN "MustChangePassword";
                END IF;
            END
            $$;
            """);
    }

    protected override void BuildTargetModel(Microsoft.EntityFrameworkCore.ModelBuilder modelBuilder) { }
}
