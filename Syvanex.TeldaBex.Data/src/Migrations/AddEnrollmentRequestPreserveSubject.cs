/*
 * Adds a PreserveRequestedSubject flag to EnrollmentRequests and drops it on rollback, guarded in
 * both directions by an information_schema lookup.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Syvanex.TeldaBex.Data.Migrations
{
    /// <summary>
    /// Tied to TeldaBexDbContext and placed after the dynamic-challenge steps by the timestamp
    /// prefix of its migration id.
    /// </summary>
    [DbContext(typeof(TeldaBexDbContext))]
    [Migration("20260915040000_AddEnrollmentRequestPreserveSubject")]
    public class AddEnrollmentRequestPreserveSubject : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing requests take false from the default, so code reading the column never sees
            // NULL. Writing END and $$ on separate lines does not change how PostgreSQL reads the
            // block.
            migrationBuilder.Sql(@"
DO $$
BEGIN
    IF NOT EXISTS (SELECT 1 FROM information_schema.columns
                   WHERE table_name='EnrollmentRequests' AND column_name='PreserveRequestedSubject') THEN
        ALTER TABLE ""EnrollmentRequests"" ADD COLUMN ""PreserveRequestedSubject"" boolean NOT NULL DEFAULT false;
    END IF;
END
$$;
");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards every stored flag. A later Up re-adds it with every row
            // false.
            migrationBuilder.Sql(@"
DO $$
BEGIN
    IF EXISTS (SELECT 1 FROM information_schema.columns
               WHERE table_name='EnrollmentRequests' AND column_name='PreserveRequestedSubject') THEN
        ALTER TABLE ""EnrollmentRequests"" DROP COLUMN ""PreserveRequestedSubject"";
    END IF;
END
$$;
");
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
        }
    }
}
