/*
 * Replaces the thumbprint index on PublicCertificates. Up swaps any index with that name for a
 * unique one that ignores empty thumbprints, and Down swaps it for a plain non-unique index. Each
 * direction runs as a single PL/pgSQL block, so the pg_indexes lookups and the DDL execute
 * together.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Syvanex.TeldaBex.Data;

#nullable disable

namespace Syvanex.TeldaBex.Data.Migrations
{
    /// <summary>
    /// Makes IX_PublicCertificates_Thumbprint a PARTIAL unique index excluding the
    /// empty-string placeholder. Pending rows hold an empty thumbprint; a FULL unique
    /// index would block a second pending row. Idempotent: drop-and-recreate.
    /// </summary>
    [DbContext(typeof(TeldaBexDbContext))]
    [Migration("20260703000000_PublicCertThumbprintPartialUnique")]
    public class PublicCertThumbprintPartialUnique : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // After the conditional drop, the NOT EXISTS test is always true, so the partial
            // unique index is always created. Rows holding '' never enter the index: two rows with
            // 'AB' conflict, but any number of rows with '' are allowed.
            migrationBuilder.Sql("""

DO $$
BEGIN
    -- Drop the old (full) unique index if present, then recreate as partial.
    IF EXISTS (SELECT 1 FROM pg_indexes
               WHERE tablename='PublicCertificates'
                 AND indexname='IX_PublicCertificates_Thumbprint') THEN
        DROP INDEX "IX_PublicCertificates_Thumbprint";
    END IF;

    IF NOT EXISTS (SELECT 1 FROM pg_indexes
                   WHERE tablename='PublicCertificates'
                     AND indexname='IX_PublicCertificates_Thumbprint') THEN
        CREATE UNIQUE INDEX "IX_PublicCertificates_Thumbprint"
            ON "PublicCertificates" ("Thumbprint")
            WHERE "Thumbprint" <> '';
    END IF;
END
$$;
""");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The CREATE INDEX here has no existence guard, but the drop just before it removes
            // any index with that name, so it does not collide with the index Up created.
            migrationBuilder.Sql("""

DO $$
BEGIN
    IF EXISTS (SELECT 1 FROM pg_indexes
               WHERE tablename='PublicCertificates'
                 AND indexname='IX_PublicCertificates_Thumbprint') THEN
        DROP INDEX "IX_PublicCertificates_Thumbprint";
    END IF;
    -- Note: recreating a FULL unique index here would fail if multiple Pending
    -- rows hold '' — so the down path recreates a non-unique index instead.
    CREATE INDEX "IX_PublicCertificates_Thumbprint"
        ON "PublicCertificates" ("Thumbprint");
END
$$;
""");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder) { }
    }
}
