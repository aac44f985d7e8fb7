/*
 * Adds a nullable MailSettingsJson column to SystemSettings and drops it on rollback. Existing
 * rows get null, and no existence check is made, so the column must not exist beforehand.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Syvanex.TeldaBex.Data.Migrations;

/// <summary>
/// Adds the nullable MailSettingsJson column to the SystemSettings table.
/// </summary>
[DbContext(typeof(TeldaBexDbContext))]
[Migration("20260613100000_AddMailSettingsJson")]
public class AddMailSettingsJson : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // With no store type given, the Npgsql provider maps string to its default text type.
        migrationBuilder.AddColumn<string>(
            name: "MailSettingsJson",
            table: "SystemSettings",
            nullable: true);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropColumn(
            name: "MailSettingsJson",
            table: "SystemSettings");
    }

    protected override void BuildTargetModel(ModelBuilder modelBuilder)
    {
    }
}
