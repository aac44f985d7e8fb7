/*
 * Adds a CleanUpProvisionedObjects flag to ScepEndpoints, two columns to IssuedCertificates and a
 * partial index on IssuedCertificates, then reverses all four on rollback. Up runs one DO block
 * for the guarded column additions. The index follows as a separate statement, because CREATE
 * INDEX IF NOT EXISTS already skips an existing index without a catalog check. The index relies on
 * AdProvisionedObjectDn, which this step does not create, so AddScepAdProvisioning must have run
 * first or the CREATE INDEX fails.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Syvanex.TeldaBex.Data.Migrations
{
    /// <summary>
    /// Endpoint-level cleanup flag plus a denormalised SCEP-endpoint link and a
    /// "disabled-only" marker on issued certificates. Additive: non-null for the flag (default
    /// true), nullable for the endpoint link and non-null with a false default for the marker,
    /// so existing rows back-fill cleanly. The partial index exists so the reconciler's per-tick
    /// "find every certificate out of step with its object" query stays index-driven as the
    /// table grows (Postgres partial index).
    /// </summary>
    [DbContext(typeof(TeldaBexDbContext))]
    [Migration("20260913010000_AddScepProvisionedObjectCleanup")]
    public class AddScepProvisionedObjectCleanup : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing endpoints take TRUE for CleanUpProvisionedObjects and existing certificates
            // take FALSE for AdProvisionedObjectDisabled. ScepEndpointId stays NULL on old rows
            // because nothing here fills it in. The index is keyed on Status but holds only rows
            // with a non-null AdProvisionedObjectDn, so PostgreSQL can use it only for queries
            // whose WHERE clause implies that same condition.
            migrationBuilder.Sql(@"
DO $$
BEGIN
    IF NOT EXISTS (
        SELECT 1 FROM information_schema.columns
        WHERE table_name = 'ScepEndpoints' AND column_name = 'CleanUpProvisionedObjects'
    ) THEN
        ALTER TABLE ""ScepEndpoints""
            ADD COLUMN ""CleanUpProvisionedObjects"" boolean NOT NULL DEFAULT TRUE;
    END IF;

    IF NOT EXISTS (
        SELECT 1 FROM information_schema.columns
        WHERE table_name = 'IssuedCertificates' AND column_name = 'ScepEndpointId'
    ) THEN
        ALTER TABLE ""IssuedCertificates"" ADD COLUMN ""ScepEndpointId"" uuid NULL;
    END IF;

    IF NOT EXISTS (
        SELECT 1 FROM information_schema.columns
        WHERE table_name = 'IssuedCertificates' AND column_name = 'AdProvisionedObjectDisabled'
    ) THEN
        ALTER TABLE ""IssuedCertificates""
            ADD COLUMN ""AdProvisionedObjectDisabled"" boolean NOT NULL DEFAULT FALSE;
    END IF;
END $$;

-- The reconciler runs every tick and selects only rows whose object is out of step with the
-- certificate's status. Without an index that is a full scan of every issued certificate on a
-- schedule; the partial predicate keeps the index to the handful of rows that own an object.
CREATE INDEX IF NOT EXISTS ""IX_IssuedCertificates_AdProvisionedObjectDn""
    ON ""IssuedCertificates"" (""Status"")
    WHERE ""AdProvisionedObjectDn"" IS NOT NULL;
");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The index is dropped explicitly because it depends on Status and
            // AdProvisionedObjectDn, and this Down removes neither. Dropping the three columns
            // alone would therefore leave the index in place.
            migrationBuilder.Sql(@"
DROP INDEX IF EXISTS ""IX_IssuedCertificates_AdProvisionedObjectDn"";

DO $$
BEGIN
    IF EXISTS (SELECT 1 FROM information_schema.columns
               WHERE table_name = 'ScepEndpoints' AND column_name = 'CleanUpProvisionedObjects') THEN
        ALTER TABLE ""ScepEndpoints"" DROP COLUMN ""CleanUpProvisionedObjects"";
    END IF;
    IF EXISTS (SELECT 1 FROM information_schema.columns
               WHERE table_name = 'IssuedCertificates' AND column_name = 'ScepEndpointId') THEN
        ALTER TABLE ""IssuedCertificates"" DROP COLUMN ""ScepEndpointId"";
    END IF;
    IF EXISTS (SELECT 1 FROM information_schema.columns
               WHERE table_name = 'IssuedCertificates' AND column_name = 'AdProvisionedObjectDisabled') THEN
        ALTER TABLE ""IssuedCertificates"" DROP COLUMN ""AdProvisionedObjectDisabled"";
    END IF;
END $$;
");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
        }
    }
}
