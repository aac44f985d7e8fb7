/*
 * Replaces the JSON settings columns on SystemSettings with an SsoProviders table that has one row
 * per provider. Each row holds its own OIDC client settings, group-to-role mappings and user
 * lifecycle thresholds. AdminUsers gains a nullable SsoProviderId that links a user to a provider.
 * Up creates the table and its slug index, then the link column, and only then drops
 * OidcSettingsJson and UserLifecycleSettingsJson. Down re-adds those two columns, drops the link
 * column and then the table.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Syvanex.TeldaBex.Data.Migrations
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(TeldaBexDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20260810130000_AddSsoProviders")]
    public class AddSsoProviders : Migration
    {
        /// <summary>
        /// The SsoProviderId column and its foreign key share one guard, so a rerun never tries to
        /// add the constraint twice. ON DELETE SET NULL keeps a provider's users when the provider
        /// is deleted and clears their link. Nothing copies the old JSON into SsoProviders, so
        /// whatever those columns held is discarded.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Defaults let a provider be inserted with only Slug and DisplayName: it starts
            // disabled, as GenericOidc, with scopes 'openid profile email', group claim 'groups',
            // role 'user' and an empty mapping array. Lifecycle thresholds default to 90 inactive
            // days before disable and 30 more days before delete. The unique index rejects a
            // second provider with the same Slug.
            migrationBuilder.Sql(@"
DO $$
BEGIN
    -- ── SsoProviders table ─────────────────────────────────────────────────
    IF NOT EXISTS (
        SELECT 1 FROM information_schema.tables
        WHERE table_name = 'SsoProviders'
    ) THEN
        CREATE TABLE ""SsoProviders"" (
            ""Id""                           uuid          NOT NULL DEFAULT gen_random_uuid(),
            ""Slug""                         varchar(100)  NOT NULL,
            ""ProviderType""                 varchar(30)   NOT NULL DEFAULT 'GenericOidc',
            ""DisplayName""                  varchar(200)  NOT NULL,
            ""Enabled""                      boolean       NOT NULL DEFAULT false,
            ""Authority""                    varchar(500)  NULL,
            ""ClientId""                     varchar(500)  NULL,
            ""ClientSecretEncrypted""        text          NULL,
            ""Scopes""                       varchar(500)  NOT NULL DEFAULT 'openid profile email',
            ""GroupClaimName""                varchar(100) NOT NULL DEFAULT 'groups',
            ""DefaultRole""                  varchar(50)   NOT NULL DEFAULT 'user',
            ""GroupMappings""                 jsonb         NOT NULL DEFAULT '[]',
            ""LifecycleEnabled""             boolean       NOT NULL DEFAULT false,
            ""InactiveDaysBeforeDisable""    integer       NOT NULL DEFAULT 90,
            ""DaysAfterDisableBeforeDelete"" integer       NOT NULL DEFAULT 30,
            ""CreatedAt""                    timestamptz   NOT NULL DEFAULT now(),
            ""UpdatedAt""                    timestamptz   NULL,
            CONSTRAINT ""PK_SsoProviders"" PRIMARY KEY (""Id"")
        );
    END IF;

    IF NOT EXISTS (
        SELECT 1 FROM pg_indexes
        WHERE tablename = 'SsoProviders' AND indexname = 'IX_SsoProviders_Slug'
    ) THEN
        CREATE UNIQUE INDEX ""IX_SsoProviders_Slug"" ON ""SsoProviders"" (""Slug"");
    END IF;

    -- ── AdminUsers.SsoProviderId ───────────────────────────────────────────
    IF NOT EXISTS (
        SELECT 1 FROM information_schema.columns
        WHERE table_name = 'AdminUsers' AND column_name = 'SsoProviderId'
    ) THEN
        ALTER TABLE ""AdminUsers"" ADD COLUMN ""SsoProviderId"" uuid NULL;
        ALTER TABLE ""AdminUsers"" ADD CONSTRAINT ""FK_AdminUsers_SsoProviders""
            FOREIGN KEY (""SsoProviderId"") REFERENCES ""SsoProviders"" (""Id"")
            ON DELETE SET NULL;
    END IF;

    IF NOT EXISTS (
        SELECT 1 FROM pg_indexes
        WHERE tablename = 'AdminUsers' AND indexname = 'IX_AdminUsers_SsoProviderId'
    ) THEN
        CREATE INDEX ""IX_AdminUsers_SsoProviderId"" ON ""AdminUsers"" (""SsoProviderId"");
    END IF;

    -- ── Clean cutover: drop the old single-provider / global-lifecycle blobs ──
    IF EXISTS (
        SELECT 1 FROM information_schema.columns
        WHERE table_name = 'SystemSettings' AND column_name = 'OidcSettingsJson'
    ) THEN
        ALTER TABLE ""SystemSettings"" DROP COLUMN ""OidcSettingsJson"";
    END IF;

    IF EXISTS (
        SELECT 1 FROM information_schema.columns
        WHERE table_name = 'SystemSettings' AND column_name = 'UserLifecycleSettingsJson'
    ) THEN
        ALTER TABLE ""SystemSettings"" DROP COLUMN ""UserLifecycleSettingsJson"";
    END IF;
END $$;
");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The two JSON columns come back with NULL in every row. Dropping the link column also
            // drops the FK_AdminUsers_SsoProviders constraint.
            migrationBuilder.Sql(@"
DO $$
BEGIN
    IF NOT EXISTS (
        SELECT 1 FROM information_schema.columns
        WHERE table_name = 'SystemSettings' AND column_name = 'OidcSettingsJson'
    ) THEN
        ALTER TABLE ""SystemSettings"" ADD COLUMN ""OidcSettingsJson"" jsonb;
    END IF;
    IF NOT EXISTS (
        SELECT 1 FROM information_schema.columns
        WHERE table_name = 'SystemSettings' AND column_name = 'UserLifecycleSettingsJson'
    ) THEN
        ALTER TABLE ""SystemSettings"" ADD COLUMN ""UserLifecycleSettingsJson"" jsonb;
    END IF;
END $$;
ALTER TABLE ""AdminUsers"" DROP COLUMN IF EXISTS ""SsoProviderId"";
DROP TABLE IF EXISTS ""SsoProviders"" CASCADE;
");
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
        }
    }
}
