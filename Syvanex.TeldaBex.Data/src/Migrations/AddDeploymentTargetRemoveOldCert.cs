/*
 * Adds a RemoveOldCertFromStore boolean to DeploymentTargets through the MigrationBuilder column
 * helpers instead of raw SQL, and drops it again in Down.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Syvanex.TeldaBex.Data;

#nullable disable

namespace Syvanex.TeldaBex.Data.Migrations
{
    [DbContext(typeof(TeldaBexDbContext))]
    [Migration("20260707000000_AddDeploymentTargetRemoveOldCert")]
    public class AddDeploymentTargetRemoveOldCert : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable with default false, so every existing target gets false.
            // This helper emits no IF NOT EXISTS, so Up fails if the column is already present.
            migrationBuilder.AddColumn<bool>(
                name: "RemoveOldCertFromStore",
                table: "DeploymentTargets",
                type: "boolean",
                nullable: false,
                defaultValue: false);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Likewise, this drop has no existence guard and fails if the column is missing.
            migrationBuilder.DropColumn(
                name: "RemoveOldCertFromStore",
                table: "DeploymentTargets");
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder) { }
    }
}
