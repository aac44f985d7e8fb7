/*
 * Adds a nullable jsonb CrlSettingsJson column to SystemSettings, following the same pattern as
 * the agent and server settings columns; existing rows hold null, and Down removes the column with
 * its data.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Syvanex.TeldaBex.Data.Migrations
{
    [DbContext(typeof(TeldaBexDbContext))]
    [Migration("20260611000000_AddCrlSettings")]
    public class AddCrlSettings : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // No default is given, so null, not an empty object, marks settings that were never
            // saved.
            migrationBuilder.AddColumn<string>(
                name: "CrlSettingsJson",
                table: "SystemSettings",
                type: "jsonb",
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "CrlSettingsJson",
                table: "SystemSettings");
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder) { }
    }
}
