/*
 * Adds six wireless-profile columns to AgentGroups in a single ALTER TABLE and drops them together
 * on rollback. Both directions check only MacProfileEnabled and treat it as standing for all six.
 * That holds because one ALTER statement either adds every column or none of them.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Syvanex.TeldaBex.Data.Migrations
{
    /// <summary>
    /// Adds the six MacProfile* columns to AgentGroups with their defaults.
    /// Idempotent via DO $$ guards so it is safe on both fresh and re-run databases.
    /// </summary>
    [DbContext(typeof(TeldaBexDbContext))]
    [Migration("20260914000000_AddAgentGroupMacProfile")]
    public class AddAgentGroupMacProfile : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing groups get MacProfileEnabled false, MacProfileEncryptionType 'WPA2',
            // MacProfileAutoJoin true and MacProfileHiddenNetwork false. The SSID and trusted
            // server names start NULL, and the SSID is capped at 64 characters.
            migrationBuilder.Sql(@"
DO $$
BEGIN
    IF NOT EXISTS (
        SELECT 1 FROM information_schema.columns
        WHERE table_name = 'AgentGroups' AND column_name = 'MacProfileEnabled'
    ) THEN
        ALTER TABLE ""AgentGroups""
            ADD COLUMN ""MacProfileEnabled""            boolean       NOT NULL DEFAULT FALSE,
            ADD COLUMN ""MacProfileSsid""               varchar(64)   NULL,
            ADD COLUMN ""MacProfileEncryptionType""     varchar(16)   NOT NULL DEFAULT 'WPA2',
            ADD COLUMN ""MacProfileTrustedServerNames"" varchar(512)  NULL,
            ADD COLUMN ""MacProfileAutoJoin""           boolean       NOT NULL DEFAULT TRUE,
            ADD COLUMN ""MacProfileHiddenNetwork""      boolean       NOT NULL DEFAULT FALSE;
    END IF;
END $$;
");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Suppose MacProfileEnabled exists but one of the other five does not. The combined
            // DROP then fails as a whole and no column is removed, because the statement runs as
            // one unit.
            migrationBuilder.Sql(@"
DO $$
BEGIN
    IF EXISTS (
        SELECT 1 FROM information_schema.columns
        WHERE table_name = 'AgentGroups' AND column_name = 'MacProfileEnabled'
    ) THEN
        ALTER TABLE ""AgentGroups""
            DROP COLUMN ""MacProfileEnabled"",
            DROP COLUMN ""MacProfileSsid"",
            DROP COLUMN ""MacProfileEncryptionType"",
            DROP COLUMN ""MacProfileTrustedServerNames"",
            DROP COLUMN ""MacProfileAutoJoin"",
            DROP COLUMN ""MacProfileHiddenNetwork"";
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
