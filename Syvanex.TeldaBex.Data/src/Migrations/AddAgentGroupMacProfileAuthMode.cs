/*
 * Adds MacProfileAuthMode and MacProfileDisableMacRandomization to AgentGroups in one ALTER and
 * drops both on rollback. MacProfileAuthMode alone serves as the presence check for the pair.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Syvanex.TeldaBex.Data.Migrations
{
    /// <summary>
    /// Adds MacProfileAuthMode (default 'MachineAndLoginWindow')
    /// and MacProfileDisableMacRandomization (default TRUE) to AgentGroups. Two NOT NULL columns
    /// with defaults back-fill cleanly from pre-production data; no downtime required.
    /// </summary>
    [DbContext(typeof(TeldaBexDbContext))]
    [Migration("20260914020000_AddAgentGroupMacProfileAuthMode")]
    public class AddAgentGroupMacProfileAuthMode : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The default 'MachineAndLoginWindow' is 21 characters, within the varchar(32) limit,
            // so every existing group takes it along with TRUE for
            // MacProfileDisableMacRandomization. Any other mode value stored later must also fit
            // in 32 characters.
            migrationBuilder.Sql(@"
DO $$
BEGIN
    IF NOT EXISTS (
        SELECT 1 FROM information_schema.columns
        WHERE table_name = 'AgentGroups' AND column_name = 'MacProfileAuthMode'
    ) THEN
        ALTER TABLE ""AgentGroups""
            ADD COLUMN ""MacProfileAuthMode"" varchar(32) NOT NULL DEFAULT 'MachineAndLoginWindow',
            ADD COLUMN ""MacProfileDisableMacRandomization"" boolean NOT NULL DEFAULT TRUE;
    END IF;
END $$;
");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Both columns are dropped in one statement. If MacProfileAuthMode is present but
            // MacProfileDisableMacRandomization is not, the whole drop fails and neither column is
            // removed.
            migrationBuilder.Sql(@"
DO $$
BEGIN
    IF EXISTS (
        SELECT 1 FROM information_schema.columns
        WHERE table_name = 'AgentGroups' AND column_name = 'MacProfileAuthMode'
    ) THEN
        ALTER TABLE ""AgentGroups"" DROP COLUMN ""MacProfileAuthMode"",
            DROP COLUMN ""MacProfileDisableMacRandomization"";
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
