/*
 * Adds a nullable DynamicChallengeDomain column to ScepEndpoints and drops it on rollback.
 * DropScepDynamicChallengeDomain, which runs next by migration id, removes the column again.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Syvanex.TeldaBex.Data.Migrations
{
    /// <summary>
    /// Adds the DynamicChallengeDomain column to ScepEndpoints. Nullable; existing rows
    /// are unaffected. Fully reversible: Down drops the column.
    /// </summary>
    [DbContext(typeof(TeldaBexDbContext))]
    [Migration("20260915020000_AddScepDynamicChallengeDomain")]
    public class AddScepDynamicChallengeDomain : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is varchar(200), the same limit as DynamicChallengeUsername, and every
            // existing endpoint starts with NULL.
            migrationBuilder.Sql(@"
DO $$
BEGIN
    IF NOT EXISTS (
        SELECT 1 FROM information_schema.columns
        WHERE table_name = 'ScepEndpoints' AND column_name = 'DynamicChallengeDomain'
    ) THEN
        ALTER TABLE ""ScepEndpoints""
            ADD COLUMN ""DynamicChallengeDomain"" varchar(200) NULL;
    END IF;
END $$;
");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // When DropScepDynamicChallengeDomain has been rolled back first, this finds the
            // column that step re-added and drops it. If that step is still applied, the check
            // finds nothing and this finishes without change.
            migrationBuilder.Sql(@"
DO $$
BEGIN
    IF EXISTS (
        SELECT 1 FROM information_schema.columns
        WHERE table_name = 'ScepEndpoints' AND column_name = 'DynamicChallengeDomain'
    ) THEN
        ALTER TABLE ""ScepEndpoints"" DROP COLUMN ""DynamicChallengeDomain"";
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
