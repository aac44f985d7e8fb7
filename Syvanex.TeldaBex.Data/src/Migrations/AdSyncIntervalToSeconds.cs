/*
 * Renames AdDomains.AdSyncIntervalHours to AdSyncIntervalSeconds and rescales the stored values on
 * upgrade, and reverses both on downgrade. Each direction acts only when its source column exists
 * and its target column does not. This keeps values from being scaled twice on a rerun.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Syvanex.TeldaBex.Data.Migrations;

/// <summary>
/// Converts AdDomains.AdSyncIntervalHours to AdSyncIntervalSeconds.
/// Existing hour values are multiplied by 3600; the column default changes
/// from 1 (hour) to 300 (five minutes).
/// </summary>
[DbContext(typeof(TeldaBexDbContext))]
[Migration("20260716000000_AdSyncIntervalToSeconds")]
public class AdSyncIntervalToSeconds : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Example: a domain stored at 2 hours becomes 7200 seconds. The rename and the multiply
        // happen together, so a second run finds no Hours column and skips the multiply instead of
        // turning 7200 into 25,920,000. A value above 596523 hours overflows integer when
        // multiplied, which raises an error and undoes the whole block, rename included. The
        // second branch adds the column when neither column existed; otherwise it only resets the
        // default, because a renamed column keeps its old default.
        migrationBuilder.Sql("""
            DO $$
            BEGIN
                -- Rename hours→seconds and convert existing values (1 hour = 3600 seconds).
                IF EXISTS (SELECT 1 FROM information_schema.columns
                           WHERE table_name='AdDomains' AND column_name='AdSyncIntervalHours')
                   AND NOT EXISTS (SELECT 1 FROM information_schema.columns
                           WHERE table_name='AdDomains' AND column_name='AdSyncIntervalSeconds') THEN
                    ALTER TABLE "AdDomains" RENAME COLUMN "AdSyncIntervalHours" TO "AdSyncIntervalSeconds";
                    UPDATE "AdDomains" SET "AdSyncIntervalSeconds" = "AdSyncIntervalSeconds" * 3600;
                END IF;

                -- Ensure the column exists (fresh installs) and carries the new default.
                IF NOT EXISTS (SELECT 1 FROM information_schema.columns
                               WHERE table_name='AdDomains' AND column_name='AdSyncIntervalSeconds') THEN
                    ALTER TABLE "AdDomains" ADD COLUMN "AdSyncIntervalSeconds" integer NOT NULL DEFAULT 300;
                ELSE
                    ALTER TABLE "AdDomains" ALTER COLUMN "AdSyncIntervalSeconds" SET DEFAULT 300;
                END IF;
            END
            $$;
            """);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Uses integer division with a floor of 1. For example, 300 seconds gives 0 and is raised
        // to 1 hour, and 5400 seconds truncates to 1 hour.
        migrationBuilder.Sql("""
            DO $$
            BEGIN
                IF EXISTS (SELECT 1 FROM information_schema.columns
                           WHERE table_name='AdDomains' AND column_name='AdSyncIntervalSeconds')
                   AND NOT EXISTS (SELECT 1 FROM information_schema.columns
                           WHERE table_name='AdDomains' AND column_name='AdSyncIntervalHours') THEN
                    UPDATE "AdDomains" SET "AdSyncIntervalSeconds" = GREATEST("AdSyncIntervalSeconds" / 3600, 1);
                    ALTER TABLE "AdDomains" RENAME COLUMN "AdSyncIntervalSeconds" TO "AdSyncIntervalHours";
                    ALTER TABLE "AdDomains" ALTER COLUMN "AdSyncIntervalHours" SET DEFAULT 1;
                END IF;
            END
            $$;
            """);
    }

    protected override void BuildTargetModel(Microsoft.EntityFrameworkCore.ModelBuilder modelBuilder) { }
}
