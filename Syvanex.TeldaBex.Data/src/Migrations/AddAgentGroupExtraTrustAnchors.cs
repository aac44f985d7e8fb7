/*
 * Adds two nullable columns to AgentGroups, one for extra CA ids and one for the matching PEM
 * text, and drops both on rollback. As in the other AgentGroups steps, a single lookup on
 * MacProfileExtraCaIds gates both columns, which one ALTER statement adds or drops together.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Syvanex.TeldaBex.Data.Migrations
{
    /// <summary>
    /// Adds MacProfileExtraCaIds and MacProfileExtraCaPems to AgentGroups.
    /// These columns store the proxied-in PEMs for CaIds not found in the local
    /// enrolment-CA chain (cross-AD fetch feature). Both are nullable; existing
    /// rows are unaffected.
    /// </summary>
    [DbContext(typeof(TeldaBexDbContext))]
    [Migration("20260914010000_AddAgentGroupExtraTrustAnchors")]
    public class AddAgentGroupExtraTrustAnchors : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // MacProfileExtraCaIds is bounded at 1024 characters, while MacProfileExtraCaPems uses
            // unbounded text. Both start NULL on existing rows.
            migrationBuilder.Sql(@"
DO $$
BEGIN
    IF NOT EXISTS (
        SELECT 1 FROM information_schema.columns
        WHERE table_name = 'AgentGroups' AND column_name = 'MacProfileExtraCaIds'
    ) THEN
        ALTER TABLE ""AgentGroups""
            ADD COLUMN ""MacProfileExtraCaIds""  varchar(1024) NULL,
            ADD COLUMN ""MacProfileExtraCaPems"" text          NULL;
    END IF;
END $$;
");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Any stored ids and PEMs are lost on rollback. Running Up again brings the columns
            // back empty.
            migrationBuilder.Sql(@"
DO $$
BEGIN
    IF EXISTS (
        SELECT 1 FROM information_schema.columns
        WHERE table_name = 'AgentGroups' AND column_name = 'MacProfileExtraCaIds'
    ) THEN
        ALTER TABLE ""AgentGroups""
            DROP COLUMN ""MacProfileExtraCaIds"",
            DROP COLUMN ""MacProfileExtraCaPems"";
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
