/*
 * Adds a RevokeOnAdDisable flag to AdDomains and drops it on rollback; both directions are guarded
 * with IF [NOT] EXISTS.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Syvanex.TeldaBex.Data;
#nullable disable
namespace Syvanex.TeldaBex.Data.Migrations;

/// <summary>
/// NOT NULL DEFAULT FALSE fills every existing domain row with false when the column is added, so
/// the setting starts off for all domains. Down discards whatever values were set since.
/// </summary>
[DbContext(typeof(TeldaBexDbContext))]
[Migration("20260708000000_AddAdDomainRevokeOnDisable")]
public class AddAdDomainRevokeOnDisable : Migration {
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder) =>
        migrationBuilder.Sql("""
            ALTER TABLE "AdDomains"
            ADD COLUMN IF NOT EXISTS "RevokeOnAdDisable" boolean NOT NULL DEFAULT FALSE;
            """);

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder) =>
        migrationBuilder.Sql("""
            ALTER TABLE "AdDomains"
            DROP COLUMN IF EXISTS "RevokeOnAdDisable";
            """);

    /// <inheritdoc />
    protected override void BuildTargetModel(ModelBuilder modelBuilder) { }
}
