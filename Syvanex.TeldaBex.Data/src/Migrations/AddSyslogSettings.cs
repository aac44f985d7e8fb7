/*
 * Adds a nullable jsonb column, SyslogSettingsJson, to SystemSettings and drops it on downgrade,
 * following the same guarded steps as the licensing settings column.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Syvanex.TeldaBex.Data.Migrations;

/// <summary>
/// Adds the jsonb column for per-environment syslog settings.
/// Nullable so existing SystemSettings rows keep null.
/// </summary>
[DbContext(typeof(TeldaBexDbContext))]
[Migration("20260729000000_AddSyslogSettings")]
public class AddSyslogSettings : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The column has no default, so existing settings rows hold null. PostgreSQL rejects text
        // that is not valid JSON when it is written to this column.
        migrationBuilder.Sql("""
            DO $$
            BEGIN
                IF NOT EXISTS (SELECT 1 FROM information_schema.columns
                               WHERE table_name='SystemSettings' AND column_name='SyslogSettingsJson') THEN
                    ALTER TABLE "SystemSettings" ADD COLUMN "SyslogSettingsJson" jsonb;
                END IF;
            END
            $$;
            """);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // DROP COLUMN IF EXISTS does its own check, so this runs without a DO block and does
        // nothing when the column is gone.
        migrationBuilder.Sql("""
            ALTER TABLE "SystemSettings" DROP COLUMN IF EXISTS "SyslogSettingsJson";
            """);
    }

    protected override void BuildTargetModel(Microsoft.EntityFrameworkCore.ModelBuilder modelBuilder) { }
}
