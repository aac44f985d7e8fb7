/*
 * Adds two nullable text columns to AcmeAccounts for ACME external account binding, EabKid and
 * EncryptedEabHmacKeyBase64, and removes them on rollback.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Syvanex.TeldaBex.Data.Migrations
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(TeldaBexDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20260823000000_AddAcmeAccountEab")]
    public class AddAcmeAccountEab : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each column has its own existence check inside the one DO block. If only one of them
            // is present, a rerun adds just the other, and existing accounts get NULL in both.
            migrationBuilder.Sql(@"
DO $$
BEGIN
    IF NOT EXISTS (SELECT 1 FROM information_schema.columns
                   WHERE table_name='AcmeAccounts' AND column_name='EabKid') THEN
        ALTER TABLE ""AcmeAccounts"" ADD COLUMN ""EabKid"" text;
    END IF;
    IF NOT EXISTS (SELECT 1 FROM information_schema.columns
                   WHERE table_name='AcmeAccounts' AND column_name='EncryptedEabHmacKeyBase64') THEN
        ALTER TABLE ""AcmeAccounts"" ADD COLUMN ""EncryptedEabHmacKeyBase64"" text;
    END IF;
END
$$;
");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down also checks each column separately, so it finishes even where one of them is
            // already gone.
            migrationBuilder.Sql(@"
DO $$
BEGIN
    IF EXISTS (SELECT 1 FROM information_schema.columns
               WHERE table_name='AcmeAccounts' AND column_name='EabKid') THEN
        ALTER TABLE ""AcmeAccounts"" DROP COLUMN ""EabKid"";
    END IF;
    IF EXISTS (SELECT 1 FROM information_schema.columns
               WHERE table_name='AcmeAccounts' AND column_name='EncryptedEabHmacKeyBase64') THEN
        ALTER TABLE ""AcmeAccounts"" DROP COLUMN ""EncryptedEabHmacKeyBase64"";
    END IF;
END
$$;
");
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
        }
    }
}
