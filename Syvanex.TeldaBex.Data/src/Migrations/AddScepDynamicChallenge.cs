/*
 * Adds four dynamic-challenge columns to ScepEndpoints and drops them on rollback, with a separate
 * information_schema check per column in both directions. Up adds them in one order and Down drops
 * them in the reverse, each on its own, so running either direction again completes a partly
 * applied run. DropScepDynamicChallengeEnabled later removes DynamicChallengeEnabled, so once both
 * steps have run only three of these four columns remain.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Syvanex.TeldaBex.Data.Migrations
{
    /// <summary>
    /// Adds the four dynamic-challenge configuration columns to ScepEndpoints. All four are
    /// independently optional (DynamicChallengeUsername and DynamicChallengePasswordProtected are
    /// nullable, the others have non-null defaults so existing rows back-fill cleanly). Fully
    /// reversible: Down drops all four columns. No backfill data required (nullable pre-prod, no
    /// data migration needed).
    /// </summary>
    [DbContext(typeof(TeldaBexDbContext))]
    [Migration("20260915000000_AddScepDynamicChallenge")]
    public class AddScepDynamicChallenge : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing endpoints take false for DynamicChallengeEnabled and true for
            // DynamicChallengeNdesFormat. The username is capped at 200 characters and starts
            // NULL. DynamicChallengePasswordProtected is unbounded text and also starts NULL.
            migrationBuilder.Sql(@"
DO $$
BEGIN
    IF NOT EXISTS (
        SELECT 1 FROM information_schema.columns
        WHERE table_name = 'ScepEndpoints' AND column_name = 'DynamicChallengeEnabled'
    ) THEN
        ALTER TABLE ""ScepEndpoints""
            ADD COLUMN ""DynamicChallengeEnabled"" boolean NOT NULL DEFAULT false;
    END IF;

    IF NOT EXISTS (
        SELECT 1 FROM information_schema.columns
        WHERE table_name = 'ScepEndpoints' AND column_name = 'DynamicChallengeUsername'
    ) THEN
        ALTER TABLE ""ScepEndpoints""
            ADD COLUMN ""DynamicChallengeUsername"" varchar(200) NULL;
    END IF;

    IF NOT EXISTS (
        SELECT 1 FROM information_schema.columns
        WHERE table_name = 'ScepEndpoints' AND column_name = 'DynamicChallengePasswordProtected'
    ) THEN
        ALTER TABLE ""ScepEndpoints""
            ADD COLUMN ""DynamicChallengePasswordProtected"" text NULL;
    END IF;

    IF NOT EXISTS (
        SELECT 1 FROM information_schema.columns
        WHERE table_name = 'ScepEndpoints' AND column_name = 'DynamicChallengeNdesFormat'
    ) THEN
        ALTER TABLE ""ScepEndpoints""
            ADD COLUMN ""DynamicChallengeNdesFormat"" boolean NOT NULL DEFAULT true;
    END IF;
END $$;
");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // If DropScepDynamicChallengeEnabled has already removed DynamicChallengeEnabled, the
            // check here finds nothing and the other three columns are still dropped. Rolling back
            // past both steps runs that step's Down first, which re-adds the column, and this Down
            // then removes it again.
            migrationBuilder.Sql(@"
DO $$
BEGIN
    IF EXISTS (
        SELECT 1 FROM information_schema.columns
        WHERE table_name = 'ScepEndpoints' AND column_name = 'DynamicChallengeNdesFormat'
    ) THEN
        ALTER TABLE ""ScepEndpoints"" DROP COLUMN ""DynamicChallengeNdesFormat"";
    END IF;

    IF EXISTS (
        SELECT 1 FROM information_schema.columns
        WHERE table_name = 'ScepEndpoints' AND column_name = 'DynamicChallengePasswordProtected'
    ) THEN
        ALTER TABLE ""ScepEndpoints"" DROP COLUMN ""DynamicChallengePasswordProtected"";
    END IF;

    IF EXISTS (
        SELECT 1 FROM information_schema.columns
        WHERE table_name = 'ScepEndpoints' AND column_name = 'DynamicChallengeUsername'
    ) THEN
        ALTER TABLE ""ScepEndpoints"" DROP COLUMN ""DynamicChallengeUsername"";
    END IF;

    IF EXISTS (
        SELECT 1 FROM information_schema.columns
        WHERE table_name = 'ScepEndpoints' AND column_name = 'DynamicChallengeEnabled'
    ) THEN
        ALTER TABLE ""ScepEndpoints"" DROP COLUMN ""DynamicChallengeEnabled"";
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
