/*
 * Creates the SystemSettings table, keyed by a Guid, holding the server URL, retention periods in
 * days for audit logs and revoked certificates, a session timeout in minutes, and who last updated
 * the row and when. Down undoes it by dropping the table.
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
    [Migration("20260603100000_AddSystemSettings")]
    public class AddSystemSettings : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every column except UpdatedBy is non-nullable, so defaults fill rows inserted
            // without them: 90 days of audit retention, 60 minutes of timeout, 730 days of
            // revoked-certificate retention, and UpdatedAt set by PostgreSQL NOW() at insert.
            migrationBuilder.CreateTable(
                name: "SystemSettings",
                columns: table => new
                {
                    Id                         = table.Column<Guid>(nullable: false),
                    ServerUrl                  = table.Column<string>(maxLength: 500, nullable: false, defaultValue: ""),
                    AuditLogRetentionDays      = table.Column<int>(nullable: false, defaultValue: 90),
                    SessionTimeoutMinutes      = table.Column<int>(nullable: false, defaultValue: 60),
                    RevokedCertRetentionDays   = table.Column<int>(nullable: false, defaultValue: 730),
                    UpdatedAt                  = table.Column<DateTime>(nullable: false, defaultValueSql: "NOW()"),
                    UpdatedBy                  = table.Column<string>(maxLength: 200, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SystemSettings", x => x.Id);
                });
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table discards all stored settings; a rollback past the later migration
            // runs that migration's Down first, which removes the columns it added here.
            migrationBuilder.DropTable(name: "SystemSettings");
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
        }
    }
}
