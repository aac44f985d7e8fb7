/*
 * Adds a RequireGroupMembership flag to ScepEndpoints and drops it on rollback, with each
 * direction guarded by a lookup in information_schema.columns.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Syvanex.TeldaBex.Data.Migrations
{
    /// <summary>
    /// Adds the endpoint-scoped AD-group membership gate. Additive,
    /// non-null with a false default so conforming endpoints behave exactly as before until
    /// the admin opts the endpoint in.
    /// </summary>
    [DbContext(typeof(TeldaBexDbContext))]
    [Migration("20260913000000_AddScepEndpointRequireGroupMembership")]
    public class AddScepEndpointRequireGroupMembership : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // NOT NULL DEFAULT FALSE gives every existing endpoint the value false, so no endpoint
            // has the flag set until its row is updated. Code reading the column never sees NULL.
            migrationBuilder.Sql(@"
DO $$
BEGIN
    IF NOT EXISTS (
        SELECT 1 FROM information_schema.columns
        WHERE table_name = 'ScepEndpoints' AND column_name = 'RequireGroupMembership'
    ) THEN
        ALTER TABLE ""ScepEndpoints""
            ADD COLUMN ""RequireGroupMembership"" boolean NOT NULL DEFAULT FALSE;
    END IF;
END $$;
");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The existence check lets Down finish without error against a database where the
            // column was never added or has already been dropped.
            migrationBuilder.Sql(@"
DO $$
BEGIN
    IF EXISTS (
        SELECT 1 FROM information_schema.columns
        WHERE table_name = 'ScepEndpoints' AND column_name = 'RequireGroupMembership'
    ) THEN
        ALTER TABLE ""ScepEndpoints"" DROP COLUMN ""RequireGroupMembership"";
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
