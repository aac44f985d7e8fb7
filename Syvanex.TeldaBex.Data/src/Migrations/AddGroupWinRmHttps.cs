/*
 * Adds a NOT NULL boolean, EnableWinRmHttps, to AgentGroups and drops it on downgrade. Each step
 * first checks information_schema.columns, so reruns change nothing.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Syvanex.TeldaBex.Data.Migrations;

/// <summary>
/// Adds AgentGroup.EnableWinRmHttps — a per-group flag for WinRM HTTPS
/// provisioning; defaults to false.
/// </summary>
[DbContext(typeof(TeldaBexDbContext))]
[Migration("20260715000000_AddGroupWinRmHttps")]
public class AddGroupWinRmHttps : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // DEFAULT false fills every existing group row and lets inserts omit the column. No group
        // has the flag on until it is set explicitly.
        migrationBuilder.Sql("""
            DO $$
            BEGIN
                IF NOT EXISTS (SELECT 1 FROM information_schema.columns
                               WHERE table_name='AgentGroups' AND column_name='EnableWinRmHttps') THEN
                    ALTER TABLE "AgentGroups" ADD COLUMN "EnableWinRmHttps" boolean NOT NULL DEFAULT false;
                END IF;
            END
            $$;
            """);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The drop is skipped when the column is already gone. Otherwise, every group's stored
        // flag is discarded.
        migrationBuilder.Sql("""
            DO $$
            BEGIN
                IF EXISTS (SELECT 1 FROM information_schema.columns
                           WHERE table_name='AgentGroups' AND column_name='EnableWinRmHttps') THEN
                    ALTER TABLE "AgentGroups" DROP COLUMN "EnableWinRmHttps";
                END IF;
            END
            $$;
            """);
    }

    protected override void BuildTargetModel(Microsoft.EntityFrameworkCore.ModelBuilder modelBuilder) { }
}
