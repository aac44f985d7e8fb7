/*
 * Adds multi-factor login state to AdminUsers and two policy flags to SystemSettings, each with
 * its own ALTER TABLE statement. Up and Down mirror each other: Down drops the same six columns,
 * so rolling back discards any stored secrets and recovery codes. Every statement uses IF [NOT]
 * EXISTS, so running either direction when a column is already present or absent leaves that
 * column as it is instead of failing.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Syvanex.TeldaBex.Data;

#nullable disable

namespace Syvanex.TeldaBex.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(TeldaBexDbContext))]
    [Migration("20260629001300_AddMfaTotp")]
    public class AddMfaTotp : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // AdminUser: MFA fields
            migrationBuilder.Sql("""
                ALTER TABLE "AdminUsers"
                ADD COLUMN IF NOT EXISTS "MfaEnabled" boolean NOT NULL DEFAULT false;
                """);
            // Nullable with no default, so every existing account starts with no secret; the NOT
            // NULL DEFAULT false flag above is what keeps those rows uniformly off.
            migrationBuilder.Sql("""
                ALTER TABLE "AdminUsers"
                ADD COLUMN IF NOT EXISTS "MfaSecretEncrypted" text NULL;
                """);
            migrationBuilder.Sql("""
                ALTER TABLE "AdminUsers"
                ADD COLUMN IF NOT EXISTS "MfaEnabledAt" timestamp with time zone NULL;
                """);
            // Stored as plain text, and the column places no constraint on the JSON shape, so the
            // database accepts any string here.
            migrationBuilder.Sql("""
                ALTER TABLE "AdminUsers"
                ADD COLUMN IF NOT EXISTS "MfaRecoveryCodesJson" text NULL;
                """);

            // SystemSettings: policy flags
            migrationBuilder.Sql("""
                ALTER TABLE "SystemSettings"
                ADD COLUMN IF NOT EXISTS "MfaRequired" boolean NOT NULL DEFAULT false;
                """);
            // Unlike MfaRequired, this flag defaults to true, so each existing settings row gets
            // MfaRequired = false and MfaLocalAccountsOnly = true.
            migrationBuilder.Sql("""
                ALTER TABLE "SystemSettings"
                ADD COLUMN IF NOT EXISTS "MfaLocalAccountsOnly" boolean NOT NULL DEFAULT true;
                """);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Each column is dropped in its own statement, and IF EXISTS lets Down finish even
            // when some of these columns are already gone.
            migrationBuilder.Sql("""
                ALTER TABLE "AdminUsers"
                DROP COLUMN IF EXISTS "MfaEnabled";
                """);
            migrationBuilder.Sql("""
                ALTER TABLE "AdminUsers"
                DROP COLUMN IF EXISTS "MfaSecretEncrypted";
                """);
            migrationBuilder.Sql("""
                ALTER TABLE "AdminUsers"
                DROP COLUMN IF EXISTS "MfaEnabledAt";
                """);
            migrationBuilder.Sql("""
                ALTER TABLE "AdminUsers"
                DROP COLUMN IF EXISTS "MfaRecoveryCodesJson";
                """);
            migrationBuilder.Sql("""
                ALTER TABLE "SystemSettings"
                DROP COLUMN IF EXISTS "MfaRequired";
                """);
            migrationBuilder.Sql("""
                ALTER TABLE "SystemSettings"
                DROP COLUMN IF EXISTS "MfaLocalAccountsOnly";
                """);
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder) { }
    }
}
