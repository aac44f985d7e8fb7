/*
 * Runs one set-based UPDATE over CertificateAuthorities on upgrade. Rows already on DpapiFile, or
 * holding any value other than the two listed, are untouched, so a second run changes nothing.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Syvanex.TeldaBex.Data.Migrations;

/// <summary>
/// Reset any stored certificate authorities configured with a key-storage
/// provider that is no longer implemented back to the default (DpapiFile).
/// Affects rows whose KeyStorageProvider is currently Pkcs11Hsm or CngTpm.
/// </summary>
[DbContext(typeof(TeldaBexDbContext))]
[Migration("20260921000000_NormaliseUnimplementedKeyStorageProviders")]
public class NormaliseUnimplementedKeyStorageProviders : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // IN compares whole string values, so only rows holding exactly 'Pkcs11Hsm' or 'CngTpm'
        // are rewritten.
        migrationBuilder.Sql("""
UPDATE "CertificateAuthorities"
   SET "KeyStorageProvider" = 'DpapiFile'
 WHERE "KeyStorageProvider" IN ('Pkcs11Hsm', 'CngTpm');
""");
    }

    /// <summary>
    /// After a rollback, every row reset by Up stays on DpapiFile.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Intentionally irreversible — we don't know which rows were changed
        // and can't reconstruct the original non-DpapiFile values.
    }

    protected override void BuildTargetModel(ModelBuilder modelBuilder) { }
}
