/*
 * Removes DynamicChallengeEnabled from ScepEndpoints and restores it on rollback, with each
 * direction guarded by a lookup in information_schema.columns.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Syvanex.TeldaBex.Data.Migrations
{
    /// <summary>
    /// Removes the DynamicChallengeEnabled column from ScepEndpoints. The feature is now
    /// implicitly enabled when DynamicChallengePasswordProtected is set (non-null), making
    /// the separate boolean flag redundant. Pre-prod; fully reversible: Down re-adds the
    /// column with the original NOT NULL DEFAULT false constraint. No backfill needed for Up
    /// since the column held no information beyond what the password-protected column now implies.
    /// </summary>
    [DbContext(typeof(TeldaBexDbContext))]
    [Migration("20260915010000_DropScepDynamicChallengeEnabled")]
    public class DropScepDynamicChallengeEnabled : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The values the column held are discarded, and nothing copies them elsewhere before
            // the drop. The check lets the step finish without error when the column is already
            // absent, for example after AddScepDynamicChallenge has been rolled back.
            migrationBuilder.Sql(@"
DO $$
BEGIN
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
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The re-added column is filled from its default, so every row comes back false
            // whatever it held before Up. For example, an endpoint stored as true before the drop
            // reads false after this Down.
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
END $$;
");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
        }
    }
}
