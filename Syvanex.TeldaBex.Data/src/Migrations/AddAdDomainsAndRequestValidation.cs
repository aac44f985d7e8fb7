/*
 * Up creates AdDomains first, then RequestValidationRules, whose foreign key needs AdDomains to
 * already exist, and then adds four single-column indexes. Down drops the tables in the reverse
 * order, so the dependent table is removed before the table it references. The column defaults are
 * database defaults, so any insert that leaves out those columns still produces a complete row.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Syvanex.TeldaBex.Data.Migrations;

/// <inheritdoc />
[DbContext(typeof(TeldaBexDbContext))]
[Migration("20260603000000_AddAdDomainsAndRequestValidation")]
public class AddAdDomainsAndRequestValidation : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Each maxLength becomes a varchar limit through Npgsql, so PostgreSQL rejects longer
        // values on insert or update. BindDn and BindPasswordProtected are nullable, so a domain
        // row may have no bind credentials.
        migrationBuilder.CreateTable(
            name: "AdDomains",
            columns: table => new
            {
                Id = table.Column<Guid>(nullable: false),
                Name = table.Column<string>(maxLength: 200, nullable: false),
                LdapHost = table.Column<string>(maxLength: 500, nullable: false),
                LdapPort = table.Column<int>(nullable: false, defaultValue: 389),
                UseSsl = table.Column<bool>(nullable: false, defaultValue: false),
                SkipTlsVerification = table.Column<bool>(nullable: false, defaultValue: false),
                BaseDn = table.Column<string>(maxLength: 500, nullable: false, defaultValue: ""),
                BindDn = table.Column<string>(maxLength: 500, nullable: true),
                BindPasswordProtected = table.Column<string>(maxLength: 2000, nullable: true),
                TimeoutSeconds = table.Column<int>(nullable: false, defaultValue: 10),
                IsEnabled = table.Column<bool>(nullable: false, defaultValue: true),
                CreatedAt = table.Column<DateTime>(nullable: false),
                UpdatedAt = table.Column<DateTime>(nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_AdDomains", x => x.Id);
            });

        // This table must be created after AdDomains because its foreign key names AdDomains as
        // the principal table; swapping the two calls would fail. A rule inserted without
        // IsEnabled or Priority is stored as enabled with priority 100.
        migrationBuilder.CreateTable(
            name: "RequestValidationRules",
            columns: table => new
            {
                Id = table.Column<Guid>(nullable: false),
                Name = table.Column<string>(maxLength: 200, nullable: false),
                Description = table.Column<string>(maxLength: 1000, nullable: false, defaultValue: ""),
                IsEnabled = table.Column<bool>(nullable: false, defaultValue: true),
                Priority = table.Column<int>(nullable: false, defaultValue: 100),
                AdDomainId = table.Column<Guid>(nullable: false),
                ObjectType = table.Column<string>(maxLength: 50, nullable: false),
                MatchField = table.Column<string>(maxLength: 50, nullable: false),
                SearchBaseDn = table.Column<string>(maxLength: 500, nullable: true),
                RequireEnabled = table.Column<bool>(nullable: false, defaultValue: true),
                CreatedAt = table.Column<DateTime>(nullable: false),
                UpdatedAt = table.Column<DateTime>(nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_RequestValidationRules", x => x.Id);
                // Because of the cascade, deleting an AdDomains row also deletes every rule whose
                // AdDomainId points to it. AdDomainId is not nullable, so every rule must
                // reference an existing domain when it is inserted.
                table.ForeignKey(
                    name: "FK_RequestValidationRules_AdDomains_AdDomainId",
                    column: x => x.AdDomainId,
                    principalTable: "AdDomains",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        migrationBuilder.CreateIndex(
            name: "IX_AdDomains_IsEnabled",
            table: "AdDomains",
            column: "IsEnabled");

        // PostgreSQL does not index foreign key columns on its own, so this index is what speeds
        // up the cascade delete and lookups of rules by domain.
        migrationBuilder.CreateIndex(
            name: "IX_RequestValidationRules_AdDomainId",
            table: "RequestValidationRules",
            column: "AdDomainId");

        migrationBuilder.CreateIndex(
            name: "IX_RequestValidationRules_IsEnabled",
            table: "RequestValidationRules",
            column: "IsEnabled");

        migrationBuilder.CreateIndex(
            name: "IX_RequestValidationRules_Priority",
            table: "RequestValidationRules",
            column: "Priority");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The rules table is dropped first because its foreign key depends on AdDomains; dropping
        // AdDomains first would fail while that constraint exists.
        migrationBuilder.DropTable(
            name: "RequestValidationRules");

        migrationBuilder.DropTable(
            name: "AdDomains");
    }

    /// <inheritdoc />
    protected override void BuildTargetModel(ModelBuilder modelBuilder)
    {
    }
}
