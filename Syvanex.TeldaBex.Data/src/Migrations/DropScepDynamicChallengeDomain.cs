/*
 * Drops DynamicChallengeDomain from ScepEndpoints and puts it back on rollback, guarded in both
 * directions by an information_schema lookup.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Syvanex.TeldaBex.Data.Migrations
{
    /// <summary>
    /// Drops the DynamicChallengeDomain column added in 20260915020000. Fully reversible:
    /// Down re-adds the nullable column.
    /// </summary>
    [DbContext(typeof(TeldaBexDbContext))]
    [Migration("20260915030000_DropScepDynamicChallengeDomain")]
    public class DropScepDynamicChallengeDomain : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Values in the column are discarded with it. On a database where
            // AddScepDynamicChallengeDomain never added the column, the check skips the drop.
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
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Re-adds the column with the same varchar(200) NULL shape that
            // AddScepDynamicChallengeDomain gave it. Every row comes back NULL, so rollback
            // restores the schema but not the data.
            migrationBuilder.Sql(@"
DO $$
BEGIN
    IF NOT EXISTS (
        SELECT 1 FROM information_schema.columns
        WHERE table_name = 'ScepEndpoints' AND column_name = 'DynamicChallengeDomain'
    ) THEN
        ALTER TABLE ""ScepEndpoints"" ADD COLUMN ""DynamicChallengeDomain"" varchar(200) NULL;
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
