/*
 * Adds a nullable text column ServerGeneratedKeyRef to EnrollmentRequests, and Down removes it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Syvanex.TeldaBex.Data;

#nullable disable

namespace Syvanex.TeldaBex.Data.Migrations
{
    [DbContext(typeof(TeldaBexDbContext))]
    [Migration("20260625000000_AddServerGeneratedKeyRef")]
    public partial class AddServerGeneratedKeyRef : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is nullable it needs no default, and every existing enrollment
            // request reads NULL in it until a value is written.
            migrationBuilder.AddColumn<string>(
                name: "ServerGeneratedKeyRef",
                table: "EnrollmentRequests",
                type: "text",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards every value stored in it; running Up again brings the
            // column back empty.
            migrationBuilder.DropColumn(
                name: "ServerGeneratedKeyRef",
                table: "EnrollmentRequests");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
        }
    }
}
