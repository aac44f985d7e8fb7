/*
 * Defines a schema migration that creates a LicenseRecords table keyed by a Guid and adds two
 * single-column indexes when applied, and drops that table when reverted. Up must have run for
 * Down to have anything to remove.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Syvanex.TeldaBex.Data.Migrations
{
    /// <summary>
    /// The DbContext attribute ties this migration to TeldaBexDbContext, and the Migration
    /// identifier is what EF Core records in its history table to decide whether Up has already
    /// been applied.
    /// </summary>
    [DbContext(typeof(TeldaBexDbContext))]
    [Migration("20260526000000_AddLicenseRecords")]
    public class AddLicenseRecords : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every column is non-nullable, so each insert must supply all six values; the
            // maxLength settings cap RawKey at 4000 and LicensedTo at 500 characters.
            migrationBuilder.CreateTable(
                name: "LicenseRecords",
                columns: table => new
                {
                    Id = table.Column<Guid>(nullable: false),
                    RawKey = table.Column<string>(maxLength: 4000, nullable: false),
                    LicensedTo = table.Column<string>(maxLength: 500, nullable: false),
                    DevicePack = table.Column<int>(nullable: false),
                    ExpiresAt = table.Column<DateTime>(nullable: false),
                    InstalledAt = table.Column<DateTime>(nullable: false),
                    IsActive = table.Column<bool>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LicenseRecords", x => x.Id);
                });

            // Non-unique index, so any number of rows may share the same IsActive value.
            migrationBuilder.CreateIndex(
                name: "IX_LicenseRecords_IsActive",
                table: "LicenseRecords",
                column: "IsActive");

            // Non-unique index that lets queries filter or order by installation time without
            // scanning the whole table.
            migrationBuilder.CreateIndex(
                name: "IX_LicenseRecords_InstalledAt",
                table: "LicenseRecords",
                column: "InstalledAt");
        }

        /// <summary>
        /// Dropping the table also discards every stored row along with its primary key and both
        /// indexes.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(name: "LicenseRecords");
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder) { }
    }
}
