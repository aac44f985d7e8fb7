/*
 * Adds agent-reporting fields to Devices and a site identifier plus enrolment token hash, expiry
 * and generation time to SystemSettings. It alters SystemSettings, so it must be applied after the
 * migration that creates that table. Non-nullable columns carry defaults so existing rows can be
 * filled as each column is added; SystemSettings.SiteId uses gen_random_uuid(), which PostgreSQL
 * evaluates per row, giving each existing settings row its own identifier.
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
    [Migration("20260603200000_AddAgentManagement")]
    public class AddAgentManagement : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Device agent columns
            migrationBuilder.AddColumn<string>(
                name:         "AgentVersion",
                table:        "Devices",
                maxLength:    50,
                nullable:     true);

            // Forty-five characters fits the longest textual IPv6 address as well as dotted IPv4.
            migrationBuilder.AddColumn<string>(
                name:         "LastIpAddress",
                table:        "Devices",
                maxLength:    45,
                nullable:     true);

            // Existing device rows are filled with 1; afterwards the database default applies only
            // to inserts that omit the column.
            migrationBuilder.AddColumn<int>(
                name:         "AgentStatus",
                table:        "Devices",
                nullable:     false,
                defaultValue: 1);

            // PendingCommand is non-nullable with 0 for existing rows, while PendingCommandAt
            // below stays nullable, so a row can hold a command value with no time recorded.
            migrationBuilder.AddColumn<int>(
                name:         "PendingCommand",
                table:        "Devices",
                nullable:     false,
                defaultValue: 0);

            migrationBuilder.AddColumn<DateTime>(
                name:     "PendingCommandAt",
                table:    "Devices",
                nullable: true);

            // Nullable, and this migration adds no foreign key for it, so existing devices start
            // with no site.
            migrationBuilder.AddColumn<Guid>(
                name:     "SiteId",
                table:    "Devices",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name:         "ActiveCertificateCount",
                table:        "Devices",
                nullable:     false,
                defaultValue: 0);

            // Site management
            migrationBuilder.AddColumn<Guid>(
                name:         "SiteId",
                table:        "SystemSettings",
                nullable:     false,
                defaultValueSql: "gen_random_uuid()");

            // Enrolment token columns
            migrationBuilder.AddColumn<string>(
                name:         "EnrolmentTokenHash",
                table:        "SystemSettings",
                maxLength:    64,
                nullable:     false,
                defaultValue: "");

            // NOW() is the transaction start time, so every existing row gets the same expiry: a
            // run at 10:00 sets 10:00 exactly 365 days later, not one calendar year.
            migrationBuilder.AddColumn<DateTime>(
                name:         "EnrolmentTokenExpiresAt",
                table:        "SystemSettings",
                nullable:     false,
                defaultValueSql: "NOW() + INTERVAL '365 days'");

            migrationBuilder.AddColumn<DateTime>(
                name:         "EnrolmentTokenGeneratedAt",
                table:        "SystemSettings",
                nullable:     false,
                defaultValueSql: "NOW()");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // This migration adds no constraints or indexes on these columns, so they drop in any
            // order; their data is lost.
            migrationBuilder.DropColumn("AgentVersion",             "Devices");
            migrationBuilder.DropColumn("LastIpAddress",            "Devices");
            migrationBuilder.DropColumn("AgentStatus",              "Devices");
            migrationBuilder.DropColumn("PendingCommand",           "Devices");
            migrationBuilder.DropColumn("PendingCommandAt",         "Devices");
            migrationBuilder.DropColumn("SiteId",                   "Devices");
            migrationBuilder.DropColumn("ActiveCertificateCount",   "Devices");
            migrationBuilder.DropColumn("SiteId",                   "SystemSettings");
            migrationBuilder.DropColumn("EnrolmentTokenHash",       "SystemSettings");
            migrationBuilder.DropColumn("EnrolmentTokenExpiresAt",  "SystemSettings");
            migrationBuilder.DropColumn("EnrolmentTokenGeneratedAt","SystemSettings");
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
        }
    }
}
