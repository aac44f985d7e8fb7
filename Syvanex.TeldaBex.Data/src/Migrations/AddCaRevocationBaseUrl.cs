/*
 * Adds an optional CrlBaseUrl setting to SystemSettings and removes it on rollback; IF [NOT]
 * EXISTS keeps both directions harmless when the column is already present or absent.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Syvanex.TeldaBex.Data;
#nullable disable
namespace Syvanex.TeldaBex.Data.Migrations;

/// <summary>
/// The column is nullable with no default, so existing settings rows get NULL, and PostgreSQL
/// rejects any value longer than 500 characters.
/// </summary>
[DbContext(typeof(TeldaBexDbContext))]
[Migration("20260630000000_AddCaRevocationBaseUrl")]
public class AddCaRevocationBaseUrl : Migration {
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder) =>
        migrationBuilder.Sql("""
            ALTER TABLE "SystemSettings"
            ADD COLUMN IF NOT EXISTS "CrlBaseUrl" character varying(500);
            """);

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder) =>
        migrationBuilder.Sql("""
            ALTER TABLE "SystemSettings"
            DROP COLUMN IF EXISTS "CrlBaseUrl";
            """);

    /// <inheritdoc />
    protected override void BuildTargetModel(ModelBuilder modelBuilder) { }
}
