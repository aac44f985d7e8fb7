/*
 * Stores ScepChallenges tokens as SHA-256 hex digests instead of plain text. Up adds TokenHash,
 * fills it from Token, makes it required, moves the unique index onto it and drops Token. Each
 * step checks the current state, so a partly applied run can be resumed. A hash cannot be
 * reversed, so Down restores a Token column filled with marker values and returns the indexes and
 * columns to their earlier shape.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Syvanex.TeldaBex.Data.Migrations;

/// <summary>
/// Replaces the plaintext Token column on ScepChallenges with a SHA-256 TokenHash:
/// adds TokenHash, backfills it from existing tokens, swaps the unique index
/// and drops the old Token column.
/// </summary>
[DbContext(typeof(TeldaBexDbContext))]
[Migration("20260613200000_SecurityHardening")]
public class SecurityHardening : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The steps must run in order: TokenHash has to be filled for every row before SET NOT
        // NULL can succeed. The backfill only touches rows whose TokenHash is still null, so
        // re-running it keeps hashes already written. For example, a token 'abc' becomes
        // encode(sha256('abc'::bytea), 'hex'), a 64-character lowercase hex string that fits
        // varchar(64). Tokens were unique under IX_ScepChallenges_Token, so their hashes are
        // distinct and the new unique index can be built over them.
        migrationBuilder.Sql(@"
DO $$
BEGIN
    -- ── ScepChallenges: Token → TokenHash ─────────────────────────────────
    -- Step 1: add the new column (nullable to allow the data copy first).
    IF NOT EXISTS (
        SELECT 1 FROM information_schema.columns
        WHERE table_name = 'ScepChallenges' AND column_name = 'TokenHash'
    ) THEN
        ALTER TABLE ""ScepChallenges"" ADD COLUMN ""TokenHash"" varchar(64);
    END IF;

    -- Step 2: populate TokenHash from the existing plaintext Token values.
    -- encode(sha256(value::bytea), 'hex') is Postgres 11+ built-in.
    -- Guard: Token may have been dropped already by a prior self-heal run.
    IF EXISTS (
        SELECT 1 FROM information_schema.columns
        WHERE table_name = 'ScepChallenges' AND column_name = 'Token'
    ) THEN
        UPDATE ""ScepChallenges""
        SET    ""TokenHash"" = encode(sha256(""Token""::bytea), 'hex')
        WHERE  ""TokenHash"" IS NULL;
    END IF;

    -- Step 3: make TokenHash NOT NULL now that all rows are populated.
    ALTER TABLE ""ScepChallenges"" ALTER COLUMN ""TokenHash"" SET NOT NULL;

    -- Step 4: drop the old unique index on Token (if it exists).
    DROP INDEX IF EXISTS ""IX_ScepChallenges_Token"";

    -- Step 5: create the unique index on TokenHash (if not already present).
    IF NOT EXISTS (
        SELECT 1 FROM pg_indexes
        WHERE tablename = 'ScepChallenges' AND indexname = 'IX_ScepChallenges_TokenHash'
    ) THEN
        CREATE UNIQUE INDEX ""IX_ScepChallenges_TokenHash"" ON ""ScepChallenges"" (""TokenHash"");
    END IF;

    -- Step 6: drop the old Token column.
    IF EXISTS (
        SELECT 1 FROM information_schema.columns
        WHERE table_name = 'ScepChallenges' AND column_name = 'Token'
    ) THEN
        ALTER TABLE ""ScepChallenges"" DROP COLUMN ""Token"";
    END IF;
END
$$;
");
    }

    /// <summary>
    /// After rollback no stored Token matches a real challenge token, so challenges created before
    /// the rollback can no longer be matched by token.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Each row gets Token set to 'INVALIDATED-' followed by the first 52 characters of its
        // hash, so the value fits varchar(64). The values are therefore non-null and, in practice,
        // as distinct as the hashes, which lets NOT NULL and the unique index on
        // Token be restored. TokenHash is dropped only after the index on it is gone.
        migrationBuilder.Sql(@"
DO $$
BEGIN
    -- Reverse: restore Token column with a placeholder value.
    -- Note: original plaintext tokens cannot be recovered from hashes.
    -- Existing challenges that were pending will be non-functional after rollback.
    IF NOT EXISTS (
        SELECT 1 FROM information_schema.columns
        WHERE table_name = 'ScepChallenges' AND column_name = 'Token'
    ) THEN
        ALTER TABLE ""ScepChallenges"" ADD COLUMN ""Token"" varchar(64);
    END IF;

    -- Populate with a placeholder so the NOT NULL constraint can be re-added.
    UPDATE ""ScepChallenges""
    SET    ""Token"" = 'INVALIDATED-' || left(""TokenHash"", 52)
    WHERE  ""Token"" IS NULL;

    ALTER TABLE ""ScepChallenges"" ALTER COLUMN ""Token"" SET NOT NULL;

    DROP INDEX IF EXISTS ""IX_ScepChallenges_TokenHash"";

    IF NOT EXISTS (
        SELECT 1 FROM pg_indexes
        WHERE tablename = 'ScepChallenges' AND indexname = 'IX_ScepChallenges_Token'
    ) THEN
        CREATE UNIQUE INDEX ""IX_ScepChallenges_Token"" ON ""ScepChallenges"" (""Token"");
    END IF;

    IF EXISTS (
        SELECT 1 FROM information_schema.columns
        WHERE table_name = 'ScepChallenges' AND column_name = 'TokenHash'
    ) THEN
        ALTER TABLE ""ScepChallenges"" DROP COLUMN ""TokenHash"";
    END IF;
END
$$;
");
    }

    protected override void BuildTargetModel(ModelBuilder modelBuilder)
    {
    }
}
