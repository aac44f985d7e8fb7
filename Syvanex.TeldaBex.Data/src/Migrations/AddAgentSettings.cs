/*
 * Adds a nullable jsonb AgentDefaultsJson column to SystemSettings; existing rows get null, so
 * readers must handle a missing value, and Down drops the column with any stored JSON.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Syvanex.TeldaBex.Data.Migrations
{
    /// <summary>
    /// The identifier in the Migration attribute places this migration after earlier ones in the
    /// order EF applies them.
    /// </summary>
    [DbContext(typeof(TeldaBexDbContext))]
    [Migration("20260607000000_AddAgentSettings")]
    public class AddAgentSettings : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<string>(
                name: "AgentDefaultsJson",
                table: "SystemSettings",
                type: "jsonb",
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "AgentDefaultsJson",
                table: "SystemSettings");
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder) { }
    }
}
