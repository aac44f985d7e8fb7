/*
 * Lets certificate authorities form parent/child chains through a self-referencing ParentCaId and
 * tags each with a CaType; approval rules can name an issuing CA and enrollment requests an
 * override CA. Each link is a nullable column with a foreign key to CertificateAuthorities.Id and
 * an index. Down reverses Up table by table, dropping each foreign key before its index and
 * column.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Syvanex.TeldaBex.Data.Migrations
{
    [DbContext(typeof(TeldaBexDbContext))]
    [Migration("20260604000000_AddMultiCaSupport")]
    public class AddMultiCaSupport : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // ── CertificateAuthorities ────────────────────────────────────────
            migrationBuilder.AddColumn<string>(
                name:         "CaType",
                table:        "CertificateAuthorities",
                maxLength:    20,
                nullable:     false,
                defaultValue: "Root");

            // Existing CAs get CaType Root from the default above and a null ParentCaId, so all
            // start as unparented roots.
            migrationBuilder.AddColumn<Guid>(
                name:     "ParentCaId",
                table:    "CertificateAuthorities",
                nullable: true);

            // Restrict makes PostgreSQL reject deleting a CA while another CA names it as parent:
            // with root A and child B whose ParentCaId is A, deleting A fails until B is deleted
            // or points elsewhere.
            migrationBuilder.AddForeignKey(
                name:            "FK_CertificateAuthorities_CertificateAuthorities_ParentCaId",
                table:           "CertificateAuthorities",
                column:          "ParentCaId",
                principalTable:  "CertificateAuthorities",
                principalColumn: "Id",
                onDelete:        ReferentialAction.Restrict);

            migrationBuilder.CreateIndex(
                name:   "IX_CertificateAuthorities_CaType",
                table:  "CertificateAuthorities",
                column: "CaType");

            // PostgreSQL does not index foreign key columns by itself; this index serves lookups
            // of children by parent and the check run when a parent is deleted.
            migrationBuilder.CreateIndex(
                name:   "IX_CertificateAuthorities_ParentCaId",
                table:  "CertificateAuthorities",
                column: "ParentCaId");

            // ── EnrollmentApprovalRules ───────────────────────────────────────
            migrationBuilder.AddColumn<Guid>(
                name:     "IssuingCaId",
                table:    "EnrollmentApprovalRules",
                nullable: true);

            // SetNull means deleting a CA clears IssuingCaId on rules that named it rather than
            // blocking the delete; existing rules start with null.
            migrationBuilder.AddForeignKey(
                name:            "FK_EnrollmentApprovalRules_CertificateAuthorities_IssuingCaId",
                table:           "EnrollmentApprovalRules",
                column:          "IssuingCaId",
                principalTable:  "CertificateAuthorities",
                principalColumn: "Id",
                onDelete:        ReferentialAction.SetNull);

            migrationBuilder.CreateIndex(
                name:   "IX_EnrollmentApprovalRules_IssuingCaId",
                table:  "EnrollmentApprovalRules",
                column: "IssuingCaId");

            // ── EnrollmentRequests ────────────────────────────────────────────
            migrationBuilder.AddColumn<Guid>(
                name:     "OverrideCaId",
                table:    "EnrollmentRequests",
                nullable: true);

            // Same SetNull rule as for approval rules. Deleting CA B that is named here and is
            // also the parent of C still fails, because the Restrict on C's ParentCaId blocks it
            // before any request is cleared.
            migrationBuilder.AddForeignKey(
                name:            "FK_EnrollmentRequests_CertificateAuthorities_OverrideCaId",
                table:           "EnrollmentRequests",
                column:          "OverrideCaId",
                principalTable:  "CertificateAuthorities",
                principalColumn: "Id",
                onDelete:        ReferentialAction.SetNull);

            migrationBuilder.CreateIndex(
                name:   "IX_EnrollmentRequests_OverrideCaId",
                table:  "EnrollmentRequests",
                column: "OverrideCaId");
        }

        /// <summary>
        /// Each foreign key goes first because it is built on the column dropped after it; tables
        /// are handled in the reverse of Up's order.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // EnrollmentRequests
            migrationBuilder.DropForeignKey(
                name:  "FK_EnrollmentRequests_CertificateAuthorities_OverrideCaId",
                table: "EnrollmentRequests");

            migrationBuilder.DropIndex(
                name:  "IX_EnrollmentRequests_OverrideCaId",
                table: "EnrollmentRequests");

            migrationBuilder.DropColumn(
                name:  "OverrideCaId",
                table: "EnrollmentRequests");

            // EnrollmentApprovalRules
            migrationBuilder.DropForeignKey(
                name:  "FK_EnrollmentApprovalRules_CertificateAuthorities_IssuingCaId",
                table: "EnrollmentApprovalRules");

            migrationBuilder.DropIndex(
                name:  "IX_EnrollmentApprovalRules_IssuingCaId",
                table: "EnrollmentApprovalRules");

            migrationBuilder.DropColumn(
                name:  "IssuingCaId",
                table: "EnrollmentApprovalRules");

            // CertificateAuthorities
            migrationBuilder.DropForeignKey(
                name:  "FK_CertificateAuthorities_CertificateAuthorities_ParentCaId",
                table: "CertificateAuthorities");

            migrationBuilder.DropIndex(
                name:  "IX_CertificateAuthorities_ParentCaId",
                table: "CertificateAuthorities");

            migrationBuilder.DropIndex(
                name:  "IX_CertificateAuthorities_CaType",
                table: "CertificateAuthorities");

            // Dropping ParentCaId and CaType loses every parent link and type, so applying Up
            // again marks every CA as an unparented root.
            migrationBuilder.DropColumn(
                name:  "ParentCaId",
                table: "CertificateAuthorities");

            migrationBuilder.DropColumn(
                name:  "CaType",
                table: "CertificateAuthorities");
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
        }
    }
}
