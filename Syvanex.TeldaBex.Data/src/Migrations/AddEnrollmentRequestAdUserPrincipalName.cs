/*
 * Adds a nullable AdUserPrincipalName column to EnrollmentRequests and drops it on rollback, each
 * direction behind an information_schema check so that repeat runs make no change.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Syvanex.TeldaBex.Data.Migrations
{
    /// <summary>
    /// Adds the AD user principal name column to enrollment requests. Nullable,
    /// reversible, additive — no data migration, tables are empty pre-production.
    /// </summary>
    [DbContext(typeof(TeldaBexDbContext))]
    [Migration("20260912000000_AddEnrollmentRequestAdUserPrincipalName")]
    public class AddEnrollmentRequestAdUserPrincipalName : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing rows get NULL. New values are limited by varchar(256), and PostgreSQL
            // raises an error when a longer string is written to the column.
            migrationBuilder.Sql(@"
DO $$
BEGIN
    IF NOT EXISTS (
        SELECT 1 FROM information_schema.columns
        WHERE table_name = 'EnrollmentRequests' AND column_name = 'AdUserPrincipalName'
    ) THEN
        ALTER TABLE ""EnrollmentRequests""
            ADD COLUMN ""AdUserPrincipalName"" varchar(256) NULL;
    END IF;
END $$;
");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any principal names stored in it. A later Up brings the
            // column back with every row NULL.
            migrationBuilder.Sql(@"
DO $$
BEGIN
    IF EXISTS (
        SELECT 1 FROM information_schema.columns
        WHERE table_name = 'EnrollmentRequests' AND column_name = 'AdUserPrincipalName'
    ) THEN
        ALTER TABLE ""EnrollmentRequests"" DROP COLUMN ""AdUserPrincipalName"";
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
