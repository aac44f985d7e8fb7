/*
 * Adds three columns to ApiKeys that are either nullable or defaulted, so keys already stored
 * remain valid rows; Down drops all three, discarding any revocation state and descriptions.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Syvanex.TeldaBex.Data.Migrations
{
    // Adds three columns to the ApiKeys table:
    //   IsRevoked       — distinguishes "active" from "revoked" without overloading ExpiresAt.
    //   RevokedAt       — when the revocation happened. Null until revoked.
    //   Description     — free-text label ("CI/CD runner", "agent-prod"). Optional; capped at 500.
    [DbContext(typeof(TeldaBexDbContext))]
    [Migration("20260606000000_AddApiKeyRevocationAndDescription")]
    public class AddApiKeyRevocationAndDescription : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<string>(
                name: "Description",
                table: "ApiKeys",
                maxLength: 500,
                nullable: true);

            // Defaulting to false marks every existing key as not revoked, so keys already issued
            // keep working status after the migration.
            migrationBuilder.AddColumn<bool>(
                name: "IsRevoked",
                table: "ApiKeys",
                nullable: false,
                defaultValue: false);

            // Nullable with no default, so existing rows hold null; the schema does not tie this
            // column to IsRevoked, so writers must set both together to keep them consistent.
            migrationBuilder.AddColumn<DateTime>(
                name: "RevokedAt",
                table: "ApiKeys",
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(name: "Description", table: "ApiKeys");
            migrationBuilder.DropColumn(name: "IsRevoked", table: "ApiKeys");
            migrationBuilder.DropColumn(name: "RevokedAt", table: "ApiKeys");
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder) { }
    }
}
