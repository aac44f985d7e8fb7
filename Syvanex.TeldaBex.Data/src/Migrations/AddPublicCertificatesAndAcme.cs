/*
 * Adds account-based issuance of public certificates. It puts four columns on PublicCertificates,
 * creates an AcmeAccounts table for registered accounts and their encrypted account key, and
 * creates an AcmeOrders table that tracks each issuance attempt for a certificate. Up runs one
 * PL/pgSQL block that creates each column, table, index and foreign key only when a catalog lookup
 * finds it absent, so the block can run again on a partly updated database. Down reverses the
 * changes with EF Core operations, removing the foreign key and indexes before the tables and
 * columns they depend on.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Syvanex.TeldaBex.Data.Migrations;

/// <summary>
/// Adds ACME/Let's Encrypt public certificate management.
///
/// New columns on PublicCertificates:
///   Status, AcmeAccountId, ChallengeType, CertKeyAlgorithm
///
/// New tables:
///   AcmeAccounts, AcmeOrders
///
/// All DDL uses IF NOT EXISTS guards for safe re-application.
/// </summary>
[DbContext(typeof(TeldaBexDbContext))]
[Migration("20260615000000_AddPublicCertificatesAndAcme")]
public class AddPublicCertificatesAndAcme : Migration
{
    /// <summary>
    /// CreatedAt and UpdatedAt in both new tables are NOT NULL with no default, so code that
    /// inserts accounts or orders must set both. The defaults for IsStaging, IsActive, Status and
    /// ChallengeType apply when those values are left out.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Existing certificate rows get Status 'Pending', ChallengeType 'Http01', CertKeyAlgorithm
        // 'EcdsaP256' and a null AcmeAccountId. The block order follows the foreign keys:
        // AcmeAccounts is created before AcmeOrders, which references it and PublicCertificates.
        // The foreign key from PublicCertificates to AcmeAccounts comes last. Deleting a
        // certificate deletes its orders (CASCADE). An account cannot be deleted while any order
        // references it (RESTRICT), but certificates that reference it only lose the link (SET
        // NULL). The NotAfter index expects PublicCertificates to already have a NotAfter column.
        migrationBuilder.Sql(@"
DO $$
BEGIN
    -- ── PublicCertificates new columns ──────────────────────────────────────
    IF NOT EXISTS (SELECT 1 FROM information_schema.columns WHERE table_name='PublicCertificates' AND column_name='Status') THEN
        ALTER TABLE ""PublicCertificates"" ADD COLUMN ""Status"" varchar(30) NOT NULL DEFAULT 'Pending';
    END IF;
    IF NOT EXISTS (SELECT 1 FROM information_schema.columns WHERE table_name='PublicCertificates' AND column_name='AcmeAccountId') THEN
        ALTER TABLE ""PublicCertificates"" ADD COLUMN ""AcmeAccountId"" uuid NULL;
    END IF;
    IF NOT EXISTS (SELECT 1 FROM information_schema.columns WHERE table_name='PublicCertificates' AND column_name='ChallengeType') THEN
        ALTER TABLE ""PublicCertificates"" ADD COLUMN ""ChallengeType"" varchar(20) NOT NULL DEFAULT 'Http01';
    END IF;
    IF NOT EXISTS (SELECT 1 FROM information_schema.columns WHERE table_name='PublicCertificates' AND column_name='CertKeyAlgorithm') THEN
        ALTER TABLE ""PublicCertificates"" ADD COLUMN ""CertKeyAlgorithm"" varchar(20) NOT NULL DEFAULT 'EcdsaP256';
    END IF;

    -- ── AcmeAccounts table ──────────────────────────────────────────────────
    IF NOT EXISTS (SELECT 1 FROM information_schema.tables WHERE table_name='AcmeAccounts') THEN
        CREATE TABLE ""AcmeAccounts"" (
            ""Id""                     uuid         NOT NULL,
            ""Name""                   varchar(200) NOT NULL,
            ""ContactEmail""           varchar(500) NOT NULL,
            ""DirectoryUrl""           varchar(500) NOT NULL,
            ""IsStaging""              boolean      NOT NULL DEFAULT false,
            ""AccountUrl""             varchar(1000)    NULL,
            ""EncryptedAccountKeyPem"" text             NULL,
            ""TermsOfServiceUrl""      varchar(1000)    NULL,
            ""IsActive""               boolean      NOT NULL DEFAULT true,
            ""CreatedAt""              timestamptz  NOT NULL,
            ""UpdatedAt""              timestamptz  NOT NULL,
            CONSTRAINT ""PK_AcmeAccounts"" PRIMARY KEY (""Id"")
        );
    END IF;
    IF NOT EXISTS (SELECT 1 FROM pg_indexes WHERE tablename='AcmeAccounts' AND indexname='IX_AcmeAccounts_IsActive') THEN
        CREATE INDEX ""IX_AcmeAccounts_IsActive"" ON ""AcmeAccounts"" (""IsActive"");
    END IF;
    IF NOT EXISTS (SELECT 1 FROM pg_indexes WHERE tablename='AcmeAccounts' AND indexname='IX_AcmeAccounts_ContactEmail') THEN
        CREATE INDEX ""IX_AcmeAccounts_ContactEmail"" ON ""AcmeAccounts"" (""ContactEmail"");
    END IF;

    -- ── AcmeOrders table ────────────────────────────────────────────────────
    IF NOT EXISTS (SELECT 1 FROM information_schema.tables WHERE table_name='AcmeOrders') THEN
        CREATE TABLE ""AcmeOrders"" (
            ""Id""                      uuid          NOT NULL,
            ""PublicCertificateId""     uuid          NOT NULL,
            ""AcmeAccountId""           uuid          NOT NULL,
            ""OrderUrl""                varchar(1000)     NULL,
            ""FinalizeUrl""             varchar(1000)     NULL,
            ""CertificateUrl""          varchar(1000)     NULL,
            ""Status""                  varchar(50)   NOT NULL DEFAULT 'Pending',
            ""ChallengeType""           varchar(20)   NOT NULL DEFAULT 'Http01',
            ""AuthorizationsJson""      text              NULL,
            ""HttpChallengeTokensJson"" text              NULL,
            ""DnsChallengeRecordsJson"" text              NULL,
            ""EncryptedPrivateKeyPem""  text              NULL,
            ""CsrPem""                  text              NULL,
            ""ErrorMessage""            varchar(2000)     NULL,
            ""CreatedAt""               timestamptz   NOT NULL,
            ""UpdatedAt""               timestamptz   NOT NULL,
            ""CompletedAt""             timestamptz       NULL,
            ""AuthorizationExpiry""     timestamptz       NULL,
            CONSTRAINT ""PK_AcmeOrders"" PRIMARY KEY (""Id""),
            CONSTRAINT ""FK_AcmeOrders_PublicCertificates_PublicCertificateId""
                FOREIGN KEY (""PublicCertificateId"") REFERENCES ""PublicCertificates""(""Id"") ON DELETE CASCADE,
            CONSTRAINT ""FK_AcmeOrders_AcmeAccounts_AcmeAccountId""
                FOREIGN KEY (""AcmeAccountId"") REFERENCES ""AcmeAccounts""(""Id"") ON DELETE RESTRICT
        );
    END IF;
    IF NOT EXISTS (SELECT 1 FROM pg_indexes WHERE tablename='AcmeOrders' AND indexname='IX_AcmeOrders_PublicCertificateId') THEN
        CREATE INDEX ""IX_AcmeOrders_PublicCertificateId"" ON ""AcmeOrders"" (""PublicCertificateId"");
    END IF;
    IF NOT EXISTS (SELECT 1 FROM pg_indexes WHERE tablename='AcmeOrders' AND indexname='IX_AcmeOrders_Status') THEN
        CREATE INDEX ""IX_AcmeOrders_Status"" ON ""AcmeOrders"" (""Status"");
    END IF;
    IF NOT EXISTS (SELECT 1 FROM pg_indexes WHERE tablename='AcmeOrders' AND indexname='IX_AcmeOrders_CreatedAt') THEN
        CREATE INDEX ""IX_AcmeOrders_CreatedAt"" ON ""AcmeOrders"" (""CreatedAt"");
    END IF;

    -- ── PublicCertificates indexes and FK ───────────────────────────────────
    IF NOT EXISTS (SELECT 1 FROM pg_indexes WHERE tablename='PublicCertificates' AND indexname='IX_PublicCertificates_AcmeAccountId') THEN
        CREATE INDEX ""IX_PublicCertificates_AcmeAccountId"" ON ""PublicCertificates"" (""AcmeAccountId"");
    END IF;
    IF NOT EXISTS (SELECT 1 FROM pg_indexes WHERE tablename='PublicCertificates' AND indexname='IX_PublicCertificates_Status') THEN
        CREATE INDEX ""IX_PublicCertificates_Status"" ON ""PublicCertificates"" (""Status"");
    END IF;
    IF NOT EXISTS (SELECT 1 FROM pg_indexes WHERE tablename='PublicCertificates' AND indexname='IX_PublicCertificates_NotAfter') THEN
        CREATE INDEX ""IX_PublicCertificates_NotAfter"" ON ""PublicCertificates"" (""NotAfter"");
    END IF;
    IF NOT EXISTS (
        SELECT 1 FROM information_schema.table_constraints
        WHERE constraint_name='FK_PublicCertificates_AcmeAccounts_AcmeAccountId'
    ) THEN
        ALTER TABLE ""PublicCertificates""
            ADD CONSTRAINT ""FK_PublicCertificates_AcmeAccounts_AcmeAccountId""
            FOREIGN KEY (""AcmeAccountId"") REFERENCES ""AcmeAccounts""(""Id"") ON DELETE SET NULL;
    END IF;
END
$$;
");
    }

    /// <summary>
    /// These operations have no existence checks, so Down expects every object that Up creates to
    /// be present.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The foreign key goes first, because AcmeAccounts cannot be dropped while
        // PublicCertificates still references it.
        migrationBuilder.DropForeignKey("FK_PublicCertificates_AcmeAccounts_AcmeAccountId", "PublicCertificates");
        // These indexes are removed explicitly. NotAfter is not dropped here, so its index would
        // otherwise remain.
        migrationBuilder.DropIndex("IX_PublicCertificates_AcmeAccountId", "PublicCertificates");
        migrationBuilder.DropIndex("IX_PublicCertificates_Status", "PublicCertificates");
        migrationBuilder.DropIndex("IX_PublicCertificates_NotAfter", "PublicCertificates");
        // AcmeOrders is dropped before AcmeAccounts because its foreign key references
        // AcmeAccounts. Dropping the table also removes its own indexes and constraints.
        migrationBuilder.DropTable("AcmeOrders");
        migrationBuilder.DropTable("AcmeAccounts");
        // The four columns go last, and existing certificate rows lose their status, account link,
        // challenge type and key algorithm.
        migrationBuilder.DropColumn("Status", "PublicCertificates");
        migrationBuilder.DropColumn("AcmeAccountId", "PublicCertificates");
        migrationBuilder.DropColumn("ChallengeType", "PublicCertificates");
        migrationBuilder.DropColumn("CertKeyAlgorithm", "PublicCertificates");
    }

    protected override void BuildTargetModel(ModelBuilder modelBuilder)
    {
    }
}
