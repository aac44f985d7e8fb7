/*
 * Blanks EncryptedPrivateKeyBase64 on finished PortalCsrRequests rows in one UPDATE and defines no
 * rollback.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Syvanex.TeldaBex.Data.Migrations;

[DbContext(typeof(TeldaBexDbContext))]
[Migration("20261104000001_ScrubFinishedPortalCsrKeys")]
public class ScrubFinishedPortalCsrKeys : Migration
{
    /// <summary>
    /// Status is compared as text, so only rows holding exactly 'Complete' or 'Abandoned' are
    /// scrubbed, and requests in any other state keep their key. The column is set to an empty
    /// string, not NULL, so code reading it must treat '' as "no key".
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Scrub the encrypted private key from any portal CSR request already
        // finished (Complete or Abandoned) — the key is single-use and is no
        // longer needed.
        // Idempotent: rows whose key is already empty are skipped.
        migrationBuilder.Sql(
            """
            UPDATE "PortalCsrRequests"
               SET "EncryptedPrivateKeyBase64" = ''
             WHERE "Status" IN ('Complete', 'Abandoned')
               AND "EncryptedPrivateKeyBase64" <> '';
            """);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Irreversible — the keys are gone.
    }

    protected override void BuildTargetModel(ModelBuilder modelBuilder) { }
}
