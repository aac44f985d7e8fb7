/*
 * Adds a nullable text column, DnsAutoPublishedDomainsJson, to AcmeOrders and drops it on
 * rollback. Each direction wraps its ALTER in a PL/pgSQL DO block guarded by an information_schema
 * lookup, so running either step twice raises no error.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Syvanex.TeldaBex.Data.Migrations;

[DbContext(typeof(TeldaBexDbContext))]
[Migration("20260916000000_AddAcmeOrderDnsAutoPublishedDomains")]
public class AddAcmeOrderDnsAutoPublishedDomains : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql(@"
DO $$
BEGIN
    IF NOT EXISTS (SELECT 1 FROM information_schema.columns
                   WHERE table_name='AcmeOrders' AND column_name='DnsAutoPublishedDomainsJson') THEN
        ALTER TABLE ""AcmeOrders"" ADD COLUMN ""DnsAutoPublishedDomainsJson"" text NULL;
    END IF;
END
$$;
");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql(@"
DO $$
BEGIN
    IF EXISTS (SELECT 1 FROM information_schema.columns
               WHERE table_name='AcmeOrders' AND column_name='DnsAutoPublishedDomainsJson') THEN
        ALTER TABLE ""AcmeOrders"" DROP COLUMN ""DnsAutoPublishedDomainsJson"";
    END IF;
END
$$;
");
    }

    protected override void BuildTargetModel(ModelBuilder modelBuilder) { }
}
