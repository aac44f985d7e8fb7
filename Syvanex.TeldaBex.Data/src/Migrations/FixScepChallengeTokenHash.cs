/*
 * Renames the ScepChallenges column Token to TokenHash and its index IX_ScepChallenges_Token to
 * match; Down renames both back.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Syvanex.TeldaBex.Data.Migrations
{
    [DbContext(typeof(TeldaBexDbContext))]
    [Migration("20260629000000_FixScepChallengeTokenHash")]
    public class FixScepChallengeTokenHash : Migration
    {
        /// <summary>
        /// Each rename runs only when the old name exists and the new one does not. If both columns
        /// exist, nothing happens instead of failing on a name clash, and on a second run the old
        /// name is gone so the step is skipped. Renaming changes only the name, so stored values
        /// are kept as they are. The index needs its own rename because renaming a column leaves
        /// index names unchanged, though the index keeps covering the renamed column.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql(@"
DO $$
BEGIN
    -- Rename column Token → TokenHash (only if Token exists and TokenHash does not)
    IF EXISTS (
        SELECT 1 FROM information_schema.columns
        WHERE table_name = 'ScepChallenges' AND column_name = 'Token'
    ) AND NOT EXISTS (
        SELECT 1 FROM information_schema.columns
        WHERE table_name = 'ScepChallenges' AND column_name = 'TokenHash'
    ) THEN
        ALTER TABLE ""ScepChallenges"" RENAME COLUMN ""Token"" TO ""TokenHash"";
    END IF;

    -- Rename unique index IX_ScepChallenges_Token → IX_ScepChallenges_TokenHash
    IF EXISTS (
        SELECT 1 FROM pg_indexes
        WHERE tablename = 'ScepChallenges' AND indexname = 'IX_ScepChallenges_Token'
    ) AND NOT EXISTS (
        SELECT 1 FROM pg_indexes
        WHERE tablename = 'ScepChallenges' AND indexname = 'IX_ScepChallenges_TokenHash'
    ) THEN
        ALTER INDEX ""IX_ScepChallenges_Token"" RENAME TO ""IX_ScepChallenges_TokenHash"";
    END IF;
END $$;
");
        }

        /// <summary>
        /// Reverses Up in the opposite order, index then column, with the same pair of checks, so
        /// it does nothing when the old names are already back.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql(@"
DO $$
BEGIN
    IF EXISTS (
        SELECT 1 FROM pg_indexes
        WHERE tablename = 'ScepChallenges' AND indexname = 'IX_ScepChallenges_TokenHash'
    ) AND NOT EXISTS (
        SELECT 1 FROM pg_indexes
        WHERE tablename = 'ScepChallenges' AND indexname = 'IX_ScepChallenges_Token'
    ) THEN
        ALTER INDEX ""IX_ScepChallenges_TokenHash"" RENAME TO ""IX_ScepChallenges_Token"";
    END IF;

    IF EXISTS (
        SELECT 1 FROM information_schema.columns
        WHERE table_name = 'ScepChallenges' AND column_name = 'TokenHash'
    ) AND NOT EXISTS (
        SELECT 1 FROM information_schema.columns
        WHERE table_name = 'ScepChallenges' AND column_name = 'Token'
    ) THEN
        ALTER TABLE ""ScepChallenges"" RENAME COLUMN ""TokenHash"" TO ""Token"";
    END IF;
END $$;
");
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder) { }
    }
}
