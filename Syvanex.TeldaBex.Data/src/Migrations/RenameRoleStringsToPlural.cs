/*
 * Rewrites role names from singular to plural (admin to admins, approver to approvers, user to
 * users). The rewrite covers AdminUsers.Role, SsoProviders.DefaultRole and the role field of each
 * GroupMappings element, and both column defaults change to match. The SQL has no existence
 * checks, so SsoProviders must already exist; AddSsoProviders creates it earlier in migration ID
 * order.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Syvanex.TeldaBex.Data.Migrations
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(TeldaBexDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20260812000000_RenameRoleStringsToPlural")]
    public class RenameRoleStringsToPlural : Migration
    {
        /// <summary>
        /// Each UPDATE matches only the exact singular value, so a second run of Up changes nothing
        /// and any other role string is left untouched. The AdminUsers default becomes admins,
        /// while the SsoProviders default becomes users.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // For example, the element {"groupName":"admin","role":"user"} becomes
            // {"groupName":"admin","role":"users"}. The WHERE clause skips empty arrays because
            // jsonb_agg over zero rows yields NULL, which the NOT NULL GroupMappings column would
            // reject.
            migrationBuilder.Sql(@"
UPDATE ""AdminUsers"" SET ""Role"" = 'admins'    WHERE ""Role"" = 'admin';
UPDATE ""AdminUsers"" SET ""Role"" = 'approvers' WHERE ""Role"" = 'approver';
UPDATE ""AdminUsers"" SET ""Role"" = 'users'     WHERE ""Role"" = 'user';
ALTER TABLE ""AdminUsers"" ALTER COLUMN ""Role"" SET DEFAULT 'admins';

UPDATE ""SsoProviders"" SET ""DefaultRole"" = 'admins'    WHERE ""DefaultRole"" = 'admin';
UPDATE ""SsoProviders"" SET ""DefaultRole"" = 'approvers' WHERE ""DefaultRole"" = 'approver';
UPDATE ""SsoProviders"" SET ""DefaultRole"" = 'users'     WHERE ""DefaultRole"" = 'user';
ALTER TABLE ""SsoProviders"" ALTER COLUMN ""DefaultRole"" SET DEFAULT 'users';

-- GroupMappings is a jsonb array of {""groupName"":..., ""role"":...} objects — rewrite the ""role""
-- field of every element rather than a text replace, so a group literally named e.g. 'admin' can
-- never be mistaken for a role value.
UPDATE ""SsoProviders""
SET ""GroupMappings"" = (
    SELECT jsonb_agg(
        CASE elem->>'role'
            WHEN 'admin'    THEN jsonb_set(elem, '{role}', '""admins""')
            WHEN 'approver' THEN jsonb_set(elem, '{role}', '""approvers""')
            WHEN 'user'     THEN jsonb_set(elem, '{role}', '""users""')
            ELSE elem
        END
    )
    FROM jsonb_array_elements(""GroupMappings"") AS elem
)
WHERE ""GroupMappings"" IS NOT NULL AND jsonb_array_length(""GroupMappings"") > 0;
");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down is the exact inverse, so a value already stored as admins before Up ran also
            // becomes admin on rollback.
            migrationBuilder.Sql(@"
UPDATE ""AdminUsers"" SET ""Role"" = 'admin'    WHERE ""Role"" = 'admins';
UPDATE ""AdminUsers"" SET ""Role"" = 'approver' WHERE ""Role"" = 'approvers';
UPDATE ""AdminUsers"" SET ""Role"" = 'user'     WHERE ""Role"" = 'users';
ALTER TABLE ""AdminUsers"" ALTER COLUMN ""Role"" SET DEFAULT 'admin';

UPDATE ""SsoProviders"" SET ""DefaultRole"" = 'admin'    WHERE ""DefaultRole"" = 'admins';
UPDATE ""SsoProviders"" SET ""DefaultRole"" = 'approver' WHERE ""DefaultRole"" = 'approvers';
UPDATE ""SsoProviders"" SET ""DefaultRole"" = 'user'     WHERE ""DefaultRole"" = 'users';
ALTER TABLE ""SsoProviders"" ALTER COLUMN ""DefaultRole"" SET DEFAULT 'user';

UPDATE ""SsoProviders""
SET ""GroupMappings"" = (
    SELECT jsonb_agg(
        CASE elem->>'role'
            WHEN 'admins'    THEN jsonb_set(elem, '{role}', '""admin""')
            WHEN 'approvers' THEN jsonb_set(elem, '{role}', '""approver""')
            WHEN 'users'     THEN jsonb_set(elem, '{role}', '""user""')
            ELSE elem
        END
    )
    FROM jsonb_array_elements(""GroupMappings"") AS elem
)
WHERE ""GroupMappings"" IS NOT NULL AND jsonb_array_length(""GroupMappings"") > 0;
");
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
        }
    }
}
