/*
 * Adds a required integer LogFileRetentionDays column to SystemSettings and removes it on
 * rollback.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Syvanex.TeldaBex.Data.Migrations;

/// <summary>
/// Adds LogFileRetentionDays (default 90) to SystemSettings.
/// </summary>
[DbContext(typeof(TeldaBexDbContext))]
[Migration("20260614000000_AddLogFileRetentionDays")]
public class AddLogFileRetentionDays : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The default of 90 fills every existing settings row when the column is added and applies
        // to later inserts that omit it, so NOT NULL holds from the start.
        migrationBuilder.AddColumn<int>(
            name: "LogFileRetentionDays",
            table: "SystemSettings",
            type: "integer",
            nullable: false,
            defaultValue: 90);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropColumn(
            name: "LogFileRetentionDays",
            table: "SystemSettings");
    }

    protected override void BuildTargetModel(ModelBuilder modelBuilder)
    {
    }
}
