/*
 * Adds a required Role column, bounded to 50 characters, to AdminUsers; Down drops it, so rolling
 * back loses every role that was assigned, including ones other than the default.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Syvanex.TeldaBex.Data.Migrations
{
    /// <summary>
    /// RBAC for local admin accounts.
    ///
    /// Adds <c>AdminUser.Role</c> (varchar(50), NOT NULL, default 'admin'). The
    /// migration backfills every existing row to 'admin' — because of the default
    /// clause on the column definition, no separate UPDATE is needed.
    /// </summary>
    [DbContext(typeof(TeldaBexDbContext))]
    [Migration("20260609000000_AddAdminUserRole")]
    public class AddAdminUserRole : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The default remains on the column after Up, so later inserts that omit Role also
            // receive admin, not only the rows present when the migration runs.
            migrationBuilder.AddColumn<string>(
                name: "Role",
                table: "AdminUsers",
                type: "character varying(50)",
                maxLength: 50,
                nullable: false,
                defaultValue: "admin");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "Role",
                table: "AdminUsers");
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder) { }
    }
}
