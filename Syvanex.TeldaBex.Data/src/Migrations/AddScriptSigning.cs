/*
 * Creates the ScriptSigningRequests table and an index on OwnerUsername, and drops the table on
 * downgrade. Up relies on CREATE ... IF NOT EXISTS rather than a catalog query. An existing table
 * of that name is therefore left as it is, whatever its columns.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Syvanex.TeldaBex.Data.Migrations;

/// <summary>
/// Adds the ScriptSigningRequests table for Code Signing script signing flow.
/// Guarded with IF NOT EXISTS so it is safe to run multiple times.
/// </summary>
[DbContext(typeof(TeldaBexDbContext))]
[Migration("20260719000000_AddScriptSigning")]
public class AddScriptSigning : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Id has no default, so every insert must supply it. Status starts at 0, and the nullable
        // columns stay null until later writes fill them. The OwnerUsername index is not unique,
        // so one owner can have many requests.
        migrationBuilder.Sql("""
            CREATE TABLE IF NOT EXISTS "ScriptSigningRequests" (
                "Id"                  uuid NOT NULL PRIMARY KEY,
                "OwnerUsername"       text NOT NULL,
                "FileName"            text NOT NULL,
                "ScriptContent"       text NOT NULL,
                "Status"              integer NOT NULL DEFAULT 0,
                "EnrollmentRequestId" uuid NULL,
                "CertificateSerial"   text NULL,
                "IssuedCertificateId" uuid NULL,
                "SignedScriptContent" text NULL,
                "ErrorMessage"        text NULL,
                "CreatedAt"           timestamp with time zone NOT NULL DEFAULT now(),
                "SignedAt"            timestamp with time zone NULL
            );
            CREATE INDEX IF NOT EXISTS "IX_ScriptSigningRequests_OwnerUsername"
                ON "ScriptSigningRequests" ("OwnerUsername");
            """);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql("""
            DROP TABLE IF EXISTS "ScriptSigningRequests";
            """);
    }

    protected override void BuildTargetModel(Microsoft.EntityFrameworkCore.ModelBuilder modelBuilder) { }
}
