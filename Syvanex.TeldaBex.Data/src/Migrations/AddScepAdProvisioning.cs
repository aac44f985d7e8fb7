/*
 * Adds endpoint settings for provisioning directory objects to ScepEndpoints, plus two columns on
 * IssuedCertificates that record which object and domain a certificate is tied to, and removes all
 * eight on rollback. Up guards every column with its own information_schema lookup inside one DO
 * block, while Down relies on DROP COLUMN IF EXISTS, so neither depends on the other having run
 * completely. This step adds no foreign key for either uuid column, so nothing here makes the
 * database check them against another table.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Syvanex.TeldaBex.Data.Migrations
{
    /// <summary>
    /// The SCEP side of AD computer provisioning. Pre-production, no data migration:
    /// six additive endpoint columns (nullable or non-null with a default) and two nullable
    /// certificate columns, all fully reversible in Down.
    /// </summary>
    [DbContext(typeof(TeldaBexDbContext))]
    [Migration("20260911000000_AddScepAdProvisioning")]
    public class AddScepAdProvisioning : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each guard stands alone, so a table that already has some of these columns gains
            // only the missing ones. The NOT NULL defaults fill existing endpoints: 'Off' (3
            // characters) and 'TELDABEX-' (8 characters) both fit their varchar(20) limits, and
            // ProvisioningMaxObjects starts at 0.
            migrationBuilder.Sql(@"
DO $$
BEGIN
    -- ScepEndpoints: provisioning configuration
    IF NOT EXISTS (SELECT 1 FROM information_schema.columns WHERE table_name='ScepEndpoints' AND column_name='AdProvisioningMode') THEN
        ALTER TABLE ""ScepEndpoints"" ADD COLUMN ""AdProvisioningMode"" varchar(20) NOT NULL DEFAULT 'Off';
    END IF;
    IF NOT EXISTS (SELECT 1 FROM information_schema.columns WHERE table_name='ScepEndpoints' AND column_name='ProvisioningAdDomainId') THEN
        ALTER TABLE ""ScepEndpoints"" ADD COLUMN ""ProvisioningAdDomainId"" uuid NULL;
    END IF;
    IF NOT EXISTS (SELECT 1 FROM information_schema.columns WHERE table_name='ScepEndpoints' AND column_name='ProvisioningOuDn') THEN
        ALTER TABLE ""ScepEndpoints"" ADD COLUMN ""ProvisioningOuDn"" varchar(1000) NULL;
    END IF;
    IF NOT EXISTS (SELECT 1 FROM information_schema.columns WHERE table_name='ScepEndpoints' AND column_name='ProvisioningGroupDn') THEN
        ALTER TABLE ""ScepEndpoints"" ADD COLUMN ""ProvisioningGroupDn"" varchar(1000) NULL;
    END IF;
    IF NOT EXISTS (SELECT 1 FROM information_schema.columns WHERE table_name='ScepEndpoints' AND column_name='ProvisioningNamePrefix') THEN
        ALTER TABLE ""ScepEndpoints"" ADD COLUMN ""ProvisioningNamePrefix"" varchar(20) NOT NULL DEFAULT 'TELDABEX-';
    END IF;
    IF NOT EXISTS (SELECT 1 FROM information_schema.columns WHERE table_name='ScepEndpoints' AND column_name='ProvisioningMaxObjects') THEN
        ALTER TABLE ""ScepEndpoints"" ADD COLUMN ""ProvisioningMaxObjects"" integer NOT NULL DEFAULT 0;
    END IF;

    -- IssuedCertificates: the certificate -> AD object link
    IF NOT EXISTS (SELECT 1 FROM information_schema.columns WHERE table_name='IssuedCertificates' AND column_name='AdProvisionedObjectDn') THEN
        ALTER TABLE ""IssuedCertificates"" ADD COLUMN ""AdProvisionedObjectDn"" varchar(1000) NULL;
    END IF;
    IF NOT EXISTS (SELECT 1 FROM information_schema.columns WHERE table_name='IssuedCertificates' AND column_name='AdProvisionedDomainId') THEN
        ALTER TABLE ""IssuedCertificates"" ADD COLUMN ""AdProvisionedDomainId"" uuid NULL;
    END IF;
END $$;
");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // DROP COLUMN IF EXISTS turns each drop into a no-op when the column is already gone,
            // so no catalog lookup is needed here. In PostgreSQL, dropping AdProvisionedObjectDn
            // also drops any index that uses it, including the partial index that
            // AddScepProvisionedObjectCleanup creates if that step is still applied.
            migrationBuilder.Sql(@"
DO $$
BEGIN
    ALTER TABLE ""IssuedCertificates"" DROP COLUMN IF EXISTS ""AdProvisionedDomainId"";
    ALTER TABLE ""IssuedCertificates"" DROP COLUMN IF EXISTS ""AdProvisionedObjectDn"";
    ALTER TABLE ""ScepEndpoints"" DROP COLUMN IF EXISTS ""ProvisioningMaxObjects"";
    ALTER TABLE ""ScepEndpoints"" DROP COLUMN IF EXISTS ""ProvisioningNamePrefix"";
    ALTER TABLE ""ScepEndpoints"" DROP COLUMN IF EXISTS ""ProvisioningGroupDn"";
    ALTER TABLE ""ScepEndpoints"" DROP COLUMN IF EXISTS ""ProvisioningOuDn"";
    ALTER TABLE ""ScepEndpoints"" DROP COLUMN IF EXISTS ""ProvisioningAdDomainId"";
    ALTER TABLE ""ScepEndpoints"" DROP COLUMN IF EXISTS ""AdProvisioningMode"";
END $$;
");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
        }
    }
}
