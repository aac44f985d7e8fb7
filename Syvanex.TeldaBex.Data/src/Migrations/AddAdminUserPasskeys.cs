/*
 * Creates AdminUserPasskeys, which holds each admin user's WebAuthn credentials. It stores the
 * credential ID and the CBOR-encoded public key as raw bytes, a signature counter, an optional
 * AAGUID and device label, and creation and last-use times. Up creates the table and two indexes
 * under name checks, and Down drops the table.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Syvanex.TeldaBex.Data.Migrations
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(TeldaBexDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20260811000000_AddAdminUserPasskeys")]
    public class AddAdminUserPasskeys : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each row belongs to one AdminUsers row and is deleted with it through ON DELETE
            // CASCADE. The unique index on CredentialId prevents the same credential bytes from
            // being stored twice, even under different users. The AdminUserId index serves
            // per-user lookups, and SignCount is a bigint that starts at 0.
            migrationBuilder.Sql(@"
DO $$
BEGIN
    IF NOT EXISTS (
        SELECT 1 FROM information_schema.tables
        WHERE table_name = 'AdminUserPasskeys'
    ) THEN
        CREATE TABLE ""AdminUserPasskeys"" (
            ""Id""            uuid        NOT NULL DEFAULT gen_random_uuid(),
            ""AdminUserId""   uuid        NOT NULL,
            ""CredentialId""  bytea       NOT NULL,
            ""PublicKeyCbor"" bytea       NOT NULL,
            ""SignCount""     bigint      NOT NULL DEFAULT 0,
            ""AaGuid""        uuid        NULL,
            ""DeviceLabel""   varchar(200) NULL,
            ""CreatedAt""     timestamptz NOT NULL DEFAULT now(),
            ""LastUsedAt""    timestamptz NULL,
            CONSTRAINT ""PK_AdminUserPasskeys"" PRIMARY KEY (""Id""),
            CONSTRAINT ""FK_AdminUserPasskeys_AdminUsers"" FOREIGN KEY (""AdminUserId"")
                REFERENCES ""AdminUsers"" (""Id"") ON DELETE CASCADE
        );
    END IF;

    IF NOT EXISTS (
        SELECT 1 FROM pg_indexes
        WHERE tablename = 'AdminUserPasskeys' AND indexname = 'IX_AdminUserPasskeys_CredentialId'
    ) THEN
        CREATE UNIQUE INDEX ""IX_AdminUserPasskeys_CredentialId"" ON ""AdminUserPasskeys"" (""CredentialId"");
    END IF;

    IF NOT EXISTS (
        SELECT 1 FROM pg_indexes
        WHERE tablename = 'AdminUserPasskeys' AND indexname = 'IX_AdminUserPasskeys_AdminUserId'
    ) THEN
        CREATE INDEX ""IX_AdminUserPasskeys_AdminUserId"" ON ""AdminUserPasskeys"" (""AdminUserId"");
    END IF;
END $$;
");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql(@"DROP TABLE IF EXISTS ""AdminUserPasskeys"" CASCADE;");
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
        }
    }
}
