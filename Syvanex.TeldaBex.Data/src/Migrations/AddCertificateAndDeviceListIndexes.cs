/*
 * Adds single-column indexes on IssuedCertificates.IssuedAt, IssuedCertificates.TemplateId and
 * Devices.Domain, and drops them by name on rollback.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Syvanex.TeldaBex.Data.Migrations
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(TeldaBexDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20260817000000_AddCertificateAndDeviceListIndexes")]
    public class AddCertificateAndDeviceListIndexes : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // PostgreSQL's own IF NOT EXISTS on CREATE INDEX takes the place of the catalog
            // lookups used elsewhere. It checks the name only, so an existing index with one of
            // these names is kept even if it covers different columns.
            migrationBuilder.Sql(@"
CREATE INDEX IF NOT EXISTS ""IX_IssuedCertificates_IssuedAt"" ON ""IssuedCertificates"" (""IssuedAt"");
CREATE INDEX IF NOT EXISTS ""IX_IssuedCertificates_TemplateId"" ON ""IssuedCertificates"" (""TemplateId"");
CREATE INDEX IF NOT EXISTS ""IX_Devices_Domain"" ON ""Devices"" (""Domain"");
");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql(@"
DROP INDEX IF EXISTS ""IX_IssuedCertificates_IssuedAt"";
DROP INDEX IF EXISTS ""IX_IssuedCertificates_TemplateId"";
DROP INDEX IF EXISTS ""IX_Devices_Domain"";
");
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
        }
    }
}
