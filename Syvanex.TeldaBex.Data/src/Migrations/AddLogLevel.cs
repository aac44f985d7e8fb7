/*
 * Adds a persisted log level to SystemSettings as a text column, which Down removes again.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Syvanex.TeldaBex.Data;

#nullable disable

namespace Syvanex.TeldaBex.Data.Migrations
{
    /// <summary>
    /// Adds the persisted LogLevel column to SystemSettings (default "Information").
    /// Mirrors the MfaRequired/MfaLocalAccountsOnly pattern: additive ALTER TABLE
    /// with a NOT NULL DEFAULT so existing rows are populated, reversible DDL with
    /// explicit Up/Down.
    /// </summary>
    [DbContext(typeof(TeldaBexDbContext))]
    [Migration("20260701120000_AddLogLevel")]
    public class AddLogLevel : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is plain text with no check constraint, so the database accepts any
            // string; only the default 'Information' is given, and it fills every existing row
            // when the column is added.
            migrationBuilder.Sql("""
                ALTER TABLE "SystemSettings"
                ADD COLUMN IF NOT EXISTS "LogLevel" text NOT NULL DEFAULT 'Information';
                """);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column loses whatever level was stored, and reapplying Up restores only
            // the default.
            migrationBuilder.Sql("""
                ALTER TABLE "SystemSettings"
                DROP COLUMN IF EXISTS "LogLevel";
                """);
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder) { }
    }
}
