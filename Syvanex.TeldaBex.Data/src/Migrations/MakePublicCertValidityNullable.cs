/*
 * Removes NOT NULL from the two validity columns of PublicCertificates inside one PL/pgSQL block.
 * Each change first checks information_schema, so a database that lacks either column skips that
 * step instead of failing.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Syvanex.TeldaBex.Data;

#nullable disable

namespace Syvanex.TeldaBex.Data.Migrations
{
    /// <summary>
    /// Makes PublicCertificates.NotBefore and NotAfter nullable. Existing rows keep
    /// their populated values; this is a pure relaxation with no data loss.
    /// </summary>
    [DbContext(typeof(TeldaBexDbContext))]
    [Migration("20260702000000_MakePublicCertValidityNullable")]
    public class MakePublicCertValidityNullable : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // DROP NOT NULL has no effect on a column that is already nullable, so running this
            // block again changes nothing. Existing rows keep their values, and new rows may leave
            // either date empty.
            migrationBuilder.Sql("""

DO $$
BEGIN
    IF EXISTS (SELECT 1 FROM information_schema.columns
               WHERE table_name='PublicCertificates' AND column_name='NotBefore') THEN
        ALTER TABLE "PublicCertificates" ALTER COLUMN "NotBefore" DROP NOT NULL;
    END IF;
    IF EXISTS (SELECT 1 FROM information_schema.columns
               WHERE table_name='PublicCertificates' AND column_name='NotAfter') THEN
        ALTER TABLE "PublicCertificates" ALTER COLUMN "NotAfter" DROP NOT NULL;
    END IF;
END
$$;
""");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Re-adding NOT NULL would fail for existing NULL rows, so Down is a no-op.
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder) { }
    }
}
