/*
 * Converts CreatedAt and UpdatedAt on DnsProviderRecords from text to timestamptz. Each step runs
 * only when the column is currently text, so a column of any other type, including timestamptz, is
 * left alone, and a rerun does nothing.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Syvanex.TeldaBex.Data;

#nullable disable

namespace Syvanex.TeldaBex.Data.Migrations
{
    /// <summary>
    /// Retypes DnsProviderRecords.CreatedAt / UpdatedAt (text -> timestamptz) if they
    /// drifted to text. The original migration created these as text while
    /// TeldaBexDbContext expects timestamptz.
    /// </summary>
    [DbContext(typeof(TeldaBexDbContext))]
    [Migration("20260705000000_FixDnsProviderDateTimeColumns")]
    public class FixDnsProviderDateTimeColumns : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The USING cast parses each stored string with PostgreSQL's timestamptz input rules.
            // A string that ends in an offset such as +00 keeps that instant, while one without an
            // offset is read in the session's TimeZone. Any unparseable string raises an error
            // that aborts the block and leaves both columns unchanged. NULL stays NULL.
            migrationBuilder.Sql("""

DO $$
BEGIN
    -- CreatedAt: text -> timestamptz
    IF EXISTS (SELECT 1 FROM information_schema.columns
               WHERE table_name='DnsProviderRecords'
                 AND column_name='CreatedAt'
                 AND data_type = 'text') THEN
        ALTER TABLE "DnsProviderRecords"
            ALTER COLUMN "CreatedAt" TYPE timestamptz
            USING "CreatedAt"::timestamptz;
    END IF;

    -- UpdatedAt: text -> timestamptz
    IF EXISTS (SELECT 1 FROM information_schema.columns
               WHERE table_name='DnsProviderRecords'
                 AND column_name='UpdatedAt'
                 AND data_type = 'text') THEN
        ALTER TABLE "DnsProviderRecords"
            ALTER COLUMN "UpdatedAt" TYPE timestamptz
            USING "UpdatedAt"::timestamptz;
    END IF;
END
$$;
""");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverting the timestamptz retype is not supported; Down is a no-op.
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder) { }
    }
}
