/*
 * Adds MFA failure-tracking columns to AdminUsers and removes them on downgrade. Every ALTER is
 * guarded by an information_schema.columns lookup, so both directions can run repeatedly. Each
 * direction is one DO block, because a plain SQL script cannot branch with IF.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Syvanex.TeldaBex.Data.Migrations;

/// <summary>
/// Adds MFA brute-force lockout columns to AdminUsers.
///
/// MfaFailedAttempts      — counter of failed MFA attempts (defaults to 0).
/// MfaLockoutWindowStart  — UTC timestamp of the start of the current lockout window.
/// </summary>
[DbContext(typeof(TeldaBexDbContext))]
[Migration("20260713000000_AddMfaLockout")]
public class AddMfaLockout : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // MfaFailedAttempts is NOT NULL with DEFAULT 0, so the statement that adds it also sets
        // every existing admin row to zero. MfaLockoutWindowStart is a nullable timestamptz and is
        // null on existing rows.
        migrationBuilder.Sql("""
            DO $$
            BEGIN
                IF NOT EXISTS (SELECT 1 FROM information_schema.columns
                               WHERE table_name='AdminUsers' AND column_name='MfaFailedAttempts') THEN
                    ALTER TABLE "AdminUsers" ADD COLUMN "MfaFailedAttempts" integer NOT NULL DEFAULT 0;
                END IF;
                IF NOT EXISTS (SELECT 1 FROM information_schema.columns
                               WHERE table_name='AdminUsers' AND column_name='MfaLockoutWindowStart') THEN
                    ALTER TABLE "AdminUsers" ADD COLUMN "MfaLockoutWindowStart" timestamp with time zone;
                END IF;
            END
            $$;
            """);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Drops the columns in the reverse order of Up. Each drop is skipped when its column is
        // already gone, so a half-applied Up can still be rolled back.
        migrationBuilder.Sql("""
            DO $$
            BEGIN
                IF EXISTS (SELECT 1 FROM information_schema.columns
                           WHERE table_name='AdminUsers' AND column_name='MfaLockoutWindowStart') THEN
                    ALTER TABLE "AdminUsers" DROP COLUMN "MfaLockoutWindowStart";
                END IF;
                IF EXISTS (SELECT 1 FROM information_schema.columns
                           WHERE table_name='AdminUsers' AND column_name='MfaFailedAttempts') THEN
                    ALTER TABLE "AdminUsers" DROP COLUMN "MfaFailedAttempts";
                END IF;
            END
            $$;
            """);
    }

    protected override void BuildTargetModel(Microsoft.EntityFrameworkCore.ModelBuilder modelBuilder) { }
}
