/*
 * Adds two nullable columns to CertificateAuthorities on upgrade and removes them on downgrade.
 * Each step first queries information_schema.columns, so running either direction again changes
 * nothing. Up and Down each send a single PL/pgSQL DO block through MigrationBuilder.Sql, because
 * plain SQL cannot branch with IF.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Syvanex.TeldaBex.Data.Migrations;

/// <summary>
/// Adds SCEP RA certificate columns to CertificateAuthorities.
///
/// ScepRaCertPem      — PEM RA certificate.
/// ScepRaKeyReference — reference to the RA certificate's private key.
///
/// Both columns are nullable — CAs created before this migration have no RA
/// certificate.
/// </summary>
[DbContext(typeof(TeldaBexDbContext))]
[Migration("20260712000000_AddScepRaCert")]
public class AddScepRaCert : Migration
{
    /// <summary>
    /// ScepRaCertPem is unbounded text, and ScepRaKeyReference is varchar(500), so writing a
    /// reference longer than 500 characters fails with an error. Each column has its own existence
    /// check, so a database that already holds one of them still gets the other.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql("""
            DO $$
            BEGIN
                IF NOT EXISTS (SELECT 1 FROM information_schema.columns
                               WHERE table_name='CertificateAuthorities' AND column_name='ScepRaCertPem') THEN
                    ALTER TABLE "CertificateAuthorities" ADD COLUMN "ScepRaCertPem" text;
                END IF;
                IF NOT EXISTS (SELECT 1 FROM information_schema.columns
                               WHERE table_name='CertificateAuthorities' AND column_name='ScepRaKeyReference') THEN
                    ALTER TABLE "CertificateAuthorities" ADD COLUMN "ScepRaKeyReference" character varying(500);
                END IF;
            END
            $$;
            """);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Drops the columns in the reverse order of Up. A column that is already missing is
        // skipped, so Down also runs on a database where Up never completed.
        migrationBuilder.Sql("""
            DO $$
            BEGIN
                IF EXISTS (SELECT 1 FROM information_schema.columns
                           WHERE table_name='CertificateAuthorities' AND column_name='ScepRaKeyReference') THEN
                    ALTER TABLE "CertificateAuthorities" DROP COLUMN "ScepRaKeyReference";
                END IF;
                IF EXISTS (SELECT 1 FROM information_schema.columns
                           WHERE table_name='CertificateAuthorities' AND column_name='ScepRaCertPem') THEN
                    ALTER TABLE "CertificateAuthorities" DROP COLUMN "ScepRaCertPem";
                END IF;
            END
            $$;
            """);
    }

    protected override void BuildTargetModel(Microsoft.EntityFrameworkCore.ModelBuilder modelBuilder) { }
}
