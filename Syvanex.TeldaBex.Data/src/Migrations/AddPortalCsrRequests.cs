/*
 * Creates the PortalCsrRequests table holding a CSR in PEM form, its private key as encrypted
 * base64 text, optional subject JSON and a status, each owned by a username; three non-unique
 * indexes support lookups by owner, status and creation time, and Down drops the table together
 * with its indexes and every stored request.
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
    [Migration("20260610000000_AddPortalCsrRequests")]
    public class AddPortalCsrRequests : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Id is a uuid with no database default, so each insert must supply it; CreatedAt and
            // UpdatedAt likewise have no defaults, while Status falls back to AwaitingSubmission
            // when an insert omits it.
            migrationBuilder.CreateTable(
                name: "PortalCsrRequests",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    OwnerUsername = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    CsrPem = table.Column<string>(type: "text", nullable: false),
                    EncryptedPrivateKeyBase64 = table.Column<string>(type: "text", nullable: false),
                    SubjectJson = table.Column<string>(type: "character varying(2000)", maxLength: 2000, nullable: true),
                    Status = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: false, defaultValue: "AwaitingSubmission"),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PortalCsrRequests", x => x.Id);
                });

            migrationBuilder.CreateIndex(
                name: "IX_PortalCsrRequests_CreatedAt",
                table: "PortalCsrRequests",
                column: "CreatedAt");

            // The owner index is not unique, so one username can hold any number of requests.
            migrationBuilder.CreateIndex(
                name: "IX_PortalCsrRequests_OwnerUsername",
                table: "PortalCsrRequests",
                column: "OwnerUsername");

            migrationBuilder.CreateIndex(
                name: "IX_PortalCsrRequests_Status",
                table: "PortalCsrRequests",
                column: "Status");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "PortalCsrRequests");
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder) { }
    }
}
