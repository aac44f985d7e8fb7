/*
 * Adds three columns to the AdDomains table and removes them again on rollback, using raw
 * PostgreSQL passed through MigrationBuilder.Sql rather than EF column operations. Up and Down
 * each send one anonymous DO block. That block looks each column up in information_schema.columns
 * before altering it, so a second run finds the column already present, or already gone, and
 * changes nothing. Entity Framework places this step among the others by the timestamp at the
 * front of its migration id.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Syvanex.TeldaBex.Data.Migrations
{
    /// <summary>
    /// Additive columns for AD-outage certificate-validity tolerance. All three are
    /// nullable or defaulted so existing rows back-fill without data loss and the Down() path is
    /// a clean drop.
    /// </summary>
    [DbContext(typeof(TeldaBexDbContext))]
    [Migration("20260910020000_AddAdDomainOutageTolerance")]
    public class AddAdDomainOutageTolerance : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The doubled quotes in the verbatim string reach PostgreSQL as single double-quotes
            // around identifiers, which keeps the mixed case, so "AdDomains" matches the
            // 'AdDomains' stored in information_schema. Existing rows take TRUE and 24 from the
            // defaults, while LastSuccessfulAdContactAt starts NULL on every row.
            migrationBuilder.Sql(@"
DO $$
BEGIN
    IF NOT EXISTS (
        SELECT 1 FROM information_schema.columns
        WHERE table_name = 'AdDomains' AND column_name = 'SuspendCertsOnAdOutage'
    ) THEN
        ALTER TABLE ""AdDomains""
            ADD COLUMN ""SuspendCertsOnAdOutage"" boolean NOT NULL DEFAULT TRUE;
    END IF;

    IF NOT EXISTS (
        SELECT 1 FROM information_schema.columns
        WHERE table_name = 'AdDomains' AND column_name = 'AdOutageToleranceHours'
    ) THEN
        ALTER TABLE ""AdDomains""
            ADD COLUMN ""AdOutageToleranceHours"" integer NOT NULL DEFAULT 24;
    END IF;

    IF NOT EXISTS (
        SELECT 1 FROM information_schema.columns
        WHERE table_name = 'AdDomains' AND column_name = 'LastSuccessfulAdContactAt'
    ) THEN
        ALTER TABLE ""AdDomains""
            ADD COLUMN ""LastSuccessfulAdContactAt"" timestamp with time zone NULL;
    END IF;
END $$;
");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops the columns in the reverse of the order Up added them. Each drop sits behind
            // its own existence check, so a partly applied Up still rolls back.
            migrationBuilder.Sql(@"
DO $$
BEGIN
    IF EXISTS (SELECT 1 FROM information_schema.columns
               WHERE table_name = 'AdDomains' AND column_name = 'LastSuccessfulAdContactAt') THEN
        ALTER TABLE ""AdDomains"" DROP COLUMN ""LastSuccessfulAdContactAt"";
    END IF;
    IF EXISTS (SELECT 1 FROM information_schema.columns
               WHERE table_name = 'AdDomains' AND column_name = 'AdOutageToleranceHours') THEN
        ALTER TABLE ""AdDomains"" DROP COLUMN ""AdOutageToleranceHours"";
    END IF;
    IF EXISTS (SELECT 1 FROM information_schema.columns
               WHERE table_name = 'AdDomains' AND column_name = 'SuspendCertsOnAdOutage') THEN
        ALTER TABLE ""AdDomains"" DROP COLUMN ""SuspendCertsOnAdOutage"";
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
