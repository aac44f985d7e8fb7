/*
 * Adds a nullable text CloudflareAccountId column to DnsProviderRecords and removes it on
 * rollback.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Syvanex.TeldaBex.Data;

#nullable disable

namespace Syvanex.TeldaBex.Data.Migrations
{
    /// <summary>Adds the nullable CloudflareAccountId column (text) to DnsProviderRecords.</summary>
    [DbContext(typeof(TeldaBexDbContext))]
    [Migration("20260706000000_AddCloudflareAccountId")]
    public class AddCloudflareAccountId : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The information_schema check turns the add into a no-op when the column already
            // exists, with the same effect as ADD COLUMN IF NOT EXISTS. Existing rows get NULL
            // because no default is given.
            migrationBuilder.Sql("""

DO $$
BEGIN
    IF NOT EXISTS (SELECT 1 FROM information_schema.columns
                   WHERE table_name='DnsProviderRecords' AND column_name='CloudflareAccountId') THEN
        ALTER TABLE "DnsProviderRecords" ADD COLUMN "CloudflareAccountId" text;
    END IF;
END
$$;
""");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down applies the same test and drops the column, along with any stored account ids,
            // only when it is present, so rolling back twice does not fail.
            migrationBuilder.Sql("""

DO $$
BEGIN
    IF EXISTS (SELECT 1 FROM information_schema.columns
               WHERE table_name='DnsProviderRecords' AND column_name='CloudflareAccountId') THEN
        ALTER TABLE "DnsProviderRecords" DROP COLUMN "CloudflareAccountId";
    END IF;
END
$$;
""");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder) { }
    }
}
