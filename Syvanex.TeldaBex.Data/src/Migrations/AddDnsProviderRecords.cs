/*
 * Adds a table of DNS provider credentials and lets each public certificate point at one of them.
 * Up creates DnsProviderRecords when absent, converts an IsActive column left as integer into
 * boolean, and indexes IsActive. It then adds the nullable DnsProviderId column to
 * PublicCertificates, with its index and foreign key. Down undoes these in reverse order, so no
 * constraint still references the table when it is dropped.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Syvanex.TeldaBex.Data.Migrations
{
    [DbContext(typeof(TeldaBexDbContext))]
    [Migration("20260626000000_AddDnsProviderRecords")]
    public class AddDnsProviderRecords : Migration
    {
        /// <summary>
        /// Among the descriptive columns only Name and ProviderType are required. The credential
        /// columns for each provider kind are all nullable, so a row can fill just one group. Id,
        /// CreatedAt and UpdatedAt have no defaults and must be supplied on insert. The timestamps
        /// here are timestamptz, unlike the deployment tables.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The integer-to-boolean conversion drops the old default first, because PostgreSQL
            // would otherwise try to cast that integer default to boolean and fail. The USING
            // clause maps 1 to true and every other value to false, so 0, 2 and NULL all become
            // false, since NULL = 1 is not true. Deleting a provider sets DnsProviderId to NULL on
            // its certificates rather than deleting them.
            migrationBuilder.Sql(@"
DO $$
BEGIN
    -- ── DnsProviderRecords table ───────────────────────────────────────────
    IF NOT EXISTS (SELECT 1 FROM information_schema.tables WHERE table_name='DnsProviderRecords') THEN
        CREATE TABLE ""DnsProviderRecords"" (
            ""Id""                     uuid         NOT NULL,
            ""Name""                   varchar(200) NOT NULL,
            ""ProviderType""           varchar(50)  NOT NULL,
            ""CloudflareApiToken""     text,
            ""CloudflareZoneId""       varchar(100),
            ""Route53AccessKeyId""     varchar(200),
            ""Route53SecretAccessKey"" text,
            ""Route53Region""          varchar(50),
            ""Route53HostedZoneId""    varchar(100),
            ""AzureTenantId""          varchar(100),
            ""AzureClientId""          varchar(100),
            ""AzureClientSecret""      text,
            ""AzureSubscriptionId""    varchar(100),
            ""AzureResourceGroup""     varchar(200),
            ""AzureZoneName""          varchar(500),
            ""IsActive""               boolean      NOT NULL DEFAULT true,
            ""CreatedAt""              timestamptz  NOT NULL,
            ""UpdatedAt""              timestamptz  NOT NULL,
            CONSTRAINT ""PK_DnsProviderRecords"" PRIMARY KEY (""Id"")
        );
    END IF;

    -- ── Fix IsActive column type if created as integer by old migration ──────
    IF EXISTS (
        SELECT 1 FROM information_schema.columns
        WHERE table_name='DnsProviderRecords' AND column_name='IsActive'
          AND data_type='integer'
    ) THEN
        ALTER TABLE ""DnsProviderRecords""
            ALTER COLUMN ""IsActive"" DROP DEFAULT;
        ALTER TABLE ""DnsProviderRecords""
            ALTER COLUMN ""IsActive"" TYPE boolean
            USING CASE WHEN ""IsActive"" = 1 THEN true ELSE false END;
        ALTER TABLE ""DnsProviderRecords""
            ALTER COLUMN ""IsActive"" SET DEFAULT true;
    END IF;

    IF NOT EXISTS (SELECT 1 FROM pg_indexes WHERE tablename='DnsProviderRecords' AND indexname='IX_DnsProviderRecords_IsActive') THEN
        CREATE INDEX ""IX_DnsProviderRecords_IsActive"" ON ""DnsProviderRecords"" (""IsActive"");
    END IF;

    -- ── DnsProviderId FK on PublicCertificates ─────────────────────────────
    IF NOT EXISTS (SELECT 1 FROM information_schema.columns WHERE table_name='PublicCertificates' AND column_name='DnsProviderId') THEN
        ALTER TABLE ""PublicCertificates"" ADD COLUMN ""DnsProviderId"" uuid;
    END IF;

    IF NOT EXISTS (SELECT 1 FROM pg_indexes WHERE tablename='PublicCertificates' AND indexname='IX_PublicCertificates_DnsProviderId') THEN
        CREATE INDEX ""IX_PublicCertificates_DnsProviderId"" ON ""PublicCertificates"" (""DnsProviderId"");
    END IF;

    IF NOT EXISTS (
        SELECT 1 FROM information_schema.table_constraints
        WHERE constraint_name='FK_PublicCertificates_DnsProviderRecords_DnsProviderId'
    ) THEN
        ALTER TABLE ""PublicCertificates""
            ADD CONSTRAINT ""FK_PublicCertificates_DnsProviderRecords_DnsProviderId""
            FOREIGN KEY (""DnsProviderId"")
            REFERENCES ""DnsProviderRecords"" (""Id"")
            ON DELETE SET NULL;
    END IF;
END $$;
");
        }

        /// <summary>
        /// Drops the foreign key first, since that referencing constraint would otherwise block
        /// dropping DnsProviderRecords. It then drops the index, the column, and finally the table
        /// with all stored credentials.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql(@"
DO $$
BEGIN
    IF EXISTS (
        SELECT 1 FROM information_schema.table_constraints
        WHERE constraint_name='FK_PublicCertificates_DnsProviderRecords_DnsProviderId'
    ) THEN
        ALTER TABLE ""PublicCertificates""
            DROP CONSTRAINT ""FK_PublicCertificates_DnsProviderRecords_DnsProviderId"";
    END IF;

    DROP INDEX IF EXISTS ""IX_PublicCertificates_DnsProviderId"";

    IF EXISTS (SELECT 1 FROM information_schema.columns WHERE table_name='PublicCertificates' AND column_name='DnsProviderId') THEN
        ALTER TABLE ""PublicCertificates"" DROP COLUMN ""DnsProviderId"";
    END IF;

    DROP TABLE IF EXISTS ""DnsProviderRecords"";
END $$;
");
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder) { }
    }
}
