/*
 * Adds a required LicenseeEmail column of up to 320 characters to LicenseRecords and drops it
 * again on rollback.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Syvanex.TeldaBex.Data.Migrations
{
    /// <summary>
    /// Adds the LicenseeEmail column.
    /// </summary>
    [DbContext(typeof(TeldaBexDbContext))]
    [Migration("20260612000000_AddLicenseeEmail")]
    public class AddLicenseeEmail : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // No explicit type is given, so the provider derives the column type from the string
            // type and maxLength; the default is what lets a NOT NULL column be added to a table
            // that already has rows.
            migrationBuilder.AddColumn<string>(
                name: "LicenseeEmail",
                table: "LicenseRecords",
                maxLength: 320,
                nullable: false,
                defaultValue: "");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "LicenseeEmail",
                table: "LicenseRecords");
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder) { }
    }
}
