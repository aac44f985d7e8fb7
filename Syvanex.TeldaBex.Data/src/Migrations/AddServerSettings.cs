/*
 * Adds a nullable jsonb ServerSettingsJson column to SystemSettings; rows existing before the
 * migration hold null until written, and rolling back drops the column and its contents.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Syvanex.TeldaBex.Data.Migrations
{
    [DbContext(typeof(TeldaBexDbContext))]
    [Migration("20260608000000_AddServerSettings")]
    public class AddServerSettings : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The jsonb type makes PostgreSQL parse the stored text as JSON on write, so malformed
            // values are rejected by the database.
            migrationBuilder.AddColumn<string>(
                name: "ServerSettingsJson",
                table: "SystemSettings",
                type: "jsonb",
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "ServerSettingsJson",
                table: "SystemSettings");
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder) { }
    }
}
