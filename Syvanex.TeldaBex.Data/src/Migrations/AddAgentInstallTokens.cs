/*
 * Creates the AgentInstallTokens table with a unique index on TokenHash and a plain index on
 * ExpiresAt, and drops the table on downgrade. The table and each index are checked separately
 * against the catalogs. A rerun therefore adds any missing index even when the table already
 * exists.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Syvanex.TeldaBex.Data.Migrations;

/// <summary>
/// Adds the AgentInstallTokens table for self-service agent installation.
/// Each row represents one reusable (or single-use) install token.
///
/// MaxUses defaults to 1 (single use).
///
/// The raw token is not stored.  Only its hash and a short prefix
/// (for display) are saved.
/// </summary>
[DbContext(typeof(TeldaBexDbContext))]
[Migration("20260731000000_AddAgentInstallTokens")]
public class AddAgentInstallTokens : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The unique index rejects a duplicate TokenHash, so each hash identifies exactly one row.
        // ExpiresAt has no default and must be supplied on every insert, and UseCount starts at 0.
        // LastUsedByFqdn allows 253 characters, the longest textual DNS name, and
        // LastUsedIpAddress allows 45, enough for the longest textual IPv6 form. When an insert
        // omits Id, gen_random_uuid() generates it.
        migrationBuilder.Sql("""
            DO $$
            BEGIN
                -- ── AgentInstallTokens table ───────────────────────────────────────────
                IF NOT EXISTS (
                    SELECT 1 FROM information_schema.tables
                    WHERE table_name = 'AgentInstallTokens'
                ) THEN
                    CREATE TABLE "AgentInstallTokens" (
                        "Id"                 uuid         NOT NULL DEFAULT gen_random_uuid(),
                        "TokenHash"          varchar(64)  NOT NULL,
                        "TokenPrefix"        varchar(20)  NOT NULL,
                        "Label"              varchar(200) NULL,
                        "CreatedAt"          timestamptz  NOT NULL DEFAULT now(),
                        "ExpiresAt"          timestamptz  NOT NULL,
                        "MaxUses"            integer      NOT NULL DEFAULT 1,
                        "UseCount"           integer      NOT NULL DEFAULT 0,
                        "LastUsedAt"         timestamptz  NULL,
                        "LastUsedByFqdn"     varchar(253) NULL,
                        "LastUsedIpAddress"  varchar(45)  NULL,
                        "IsRevoked"          boolean      NOT NULL DEFAULT false,
                        "RevokedAt"          timestamptz  NULL,
                        "CreatedBy"          varchar(256) NULL,
                        CONSTRAINT "PK_AgentInstallTokens" PRIMARY KEY ("Id")
                    );
                END IF;

                IF NOT EXISTS (
                    SELECT 1 FROM pg_indexes
                    WHERE tablename = 'AgentInstallTokens' AND indexname = 'IX_AgentInstallTokens_TokenHash'
                ) THEN
                    CREATE UNIQUE INDEX "IX_AgentInstallTokens_TokenHash"
                        ON "AgentInstallTokens" ("TokenHash");
                END IF;

                IF NOT EXISTS (
                    SELECT 1 FROM pg_indexes
                    WHERE tablename = 'AgentInstallTokens' AND indexname = 'IX_AgentInstallTokens_ExpiresAt'
                ) THEN
                    CREATE INDEX "IX_AgentInstallTokens_ExpiresAt"
                        ON "AgentInstallTokens" ("ExpiresAt");
                END IF;
            END
            $$;
            """);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping the table removes both indexes along with it and discards every issued token.
        migrationBuilder.Sql("DROP TABLE IF EXISTS \"AgentInstallTokens\";");
    }

    /// <summary>
    /// The body is empty, so this migration builds no target model.
    /// </summary>
    protected override void BuildTargetModel(ModelBuilder modelBuilder) { }
}
