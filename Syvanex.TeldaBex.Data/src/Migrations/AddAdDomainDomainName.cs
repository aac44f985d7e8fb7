/*
 * Registers a migration whose Up and Down issue no schema operations, so applying or rolling it
 * back only adds or removes its entry in the migrations history.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Syvanex.TeldaBex.Data.Migrations
{
    // This migration is a schema no-op.
    [DbContext(typeof(TeldaBexDbContext))]
    [Migration("20260606100000_AddAdDomainDomainName")]
    public class AddAdDomainDomainName : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // No-op.
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // No-op (mirrors Up).
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
        }
    }
}
