/*
 * Adds a non-null boolean IsSystemDefault column to CertificateAuthorities and indexes it; Up and
 * Down are exact inverses, and Down removes the index before the column it covers.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Syvanex.TeldaBex.Data.Migrations
{
    /// <summary>
    /// Adds <c>CertificateAuthorities.IsSystemDefault</c> flag + supporting index.
    /// </summary>
    [DbContext(typeof(TeldaBexDbContext))]
    [Migration("20260605000000_AddCaSystemDefault")]
    public class AddCaSystemDefault : Migration
    {
        /// <summary>EF Migration lifecycle hook — apply the schema change.</summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // NOT NULL with a false default lets the column be added to a populated table, and
            // every existing authority starts out not flagged as the system default.
            migrationBuilder.AddColumn<bool>(
                name: "IsSystemDefault",
                table: "CertificateAuthorities",
                nullable: false,
                defaultValue: false);

            // The index is not unique, so the schema places no limit on how many authorities carry
            // true.
            migrationBuilder.CreateIndex(
                name: "IX_CertificateAuthorities_IsSystemDefault",
                table: "CertificateAuthorities",
                column: "IsSystemDefault");
        }

        /// <summary>EF Migration lifecycle hook — reverse the schema change on rollback.</summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropIndex(
                name: "IX_CertificateAuthorities_IsSystemDefault",
                table: "CertificateAuthorities");

            migrationBuilder.DropColumn(
                name: "IsSystemDefault",
                table: "CertificateAuthorities");
        }

        /// <summary>EF Migration model snapshot — no-op.</summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
        }
    }
}
