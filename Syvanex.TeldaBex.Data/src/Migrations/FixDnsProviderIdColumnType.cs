/*
 * Converts DnsProviderRecords.Id, and the PublicCertificates.DnsProviderId column that refers to
 * it, to uuid in one PL/pgSQL block. The steps must run in order: drop the foreign key, retype the
 * two columns, then recreate the key with ON DELETE SET NULL. Each step checks information_schema
 * first, so columns that are already uuid stay as they are, and a second run only re-adds a
 * missing key.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Syvanex.TeldaBex.Data;

#nullable disable

namespace Syvanex.TeldaBex.Data.Migrations
{
    /// <summary>
    /// Retypes DnsProviderRecords.Id (text -> uuid) if it drifted to text. The original
    /// migration created the column as text while TeldaBexDbContext expects uuid (Npgsql
    /// infers uuid for Guid properties). The PublicCertificates.DnsProviderId referencing
    /// column is retyped and its FK recreated so the reference stays consistent.
    /// </summary>
    [DbContext(typeof(TeldaBexDbContext))]
    [Migration("20260704000000_FixDnsProviderIdColumnType")]
    public class FixDnsProviderIdColumnType : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // A value that is not a valid uuid string makes its cast raise an error and aborts the
            // whole block. DnsProviderId goes through NULLIF first, so '' becomes NULL instead of
            // an error; Id gets no such mapping. Example: a reference '' becomes NULL, 'abc'
            // raises an error, and a well-formed uuid string converts unchanged. The test is
            // data_type <> 'uuid', so any other type is converted, not only text. Re-adding the
            // key checks every existing DnsProviderId against the retyped Ids, so a reference to a
            // missing record makes it fail. Once the key is in place, deleting a record sets the
            // DnsProviderId values that point to it to NULL.
            migrationBuilder.Sql("""

DO $$
BEGIN
    -- Drop the FK from PublicCertificates.DnsProviderId so dependent columns can be retyped.
    IF EXISTS (SELECT 1 FROM information_schema.table_constraints
               WHERE constraint_name='FK_PublicCertificates_DnsProviderRecords_DnsProviderId'
                 AND table_name='PublicCertificates') THEN
        ALTER TABLE "PublicCertificates"
            DROP CONSTRAINT "FK_PublicCertificates_DnsProviderRecords_DnsProviderId";
    END IF;

    -- DnsProviderRecords.Id : text -> uuid (only if not already uuid).
    IF EXISTS (SELECT 1 FROM information_schema.columns
               WHERE table_name='DnsProviderRecords'
                 AND column_name='Id'
                 AND data_type <> 'uuid') THEN
        ALTER TABLE "DnsProviderRecords"
            ALTER COLUMN "Id" TYPE uuid USING "Id"::uuid;
    END IF;

    -- PublicCertificates.DnsProviderId : retype to uuid if it drifted to text too.
    IF EXISTS (SELECT 1 FROM information_schema.columns
               WHERE table_name='PublicCertificates'
                 AND column_name='DnsProviderId'
                 AND data_type <> 'uuid') THEN
        ALTER TABLE "PublicCertificates"
            ALTER COLUMN "DnsProviderId" TYPE uuid
            USING NULLIF("DnsProviderId", '')::uuid;
    END IF;

    -- Recreate the FK (only if the referencing column exists and the FK is absent).
    IF EXISTS (SELECT 1 FROM information_schema.columns
               WHERE table_name='PublicCertificates' AND column_name='DnsProviderId')
       AND NOT EXISTS (SELECT 1 FROM information_schema.table_constraints
               WHERE constraint_name='FK_PublicCertificates_DnsProviderRecords_DnsProviderId'
                 AND table_name='PublicCertificates') THEN
        ALTER TABLE "PublicCertificates"
            ADD CONSTRAINT "FK_PublicCertificates_DnsProviderRecords_DnsProviderId"
            FOREIGN KEY ("DnsProviderId")
            REFERENCES "DnsProviderRecords" ("Id")
            ON DELETE SET NULL;
    END IF;
END
$$;
""");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverting the uuid retype is not supported; Down is a no-op.
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder) { }
    }
}
