/*
 * Creates the 23 base tables (Devices, CertificateAuthorities, CertificateTemplates, IssuedCertificates,
 * AdminUsers, ...) that every later migration assumes exist, in the shape those migrations expect: the
 * columns, indexes and foreign keys they add themselves are left out here. It sorts before every other
 * migration so Migrate() can build the database from nothing. Each statement is guarded (IF NOT EXISTS),
 * so applying it to a database that already has these tables changes nothing.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Syvanex.TeldaBex.Data.Migrations;

/// <summary>
/// The id 20260525000000_InitialBaseSchema sorts before 20260810130000_AddSsoProviders and
/// 20261111000000_AddUnmigratedModelColumns, which add AdminUsers.SsoProviderId and a foreign key
/// to DeploymentCredentials. No Id column has a default, so every insert must supply its own uuid.
/// Among NOT NULL columns, only BlockedIpAddresses.FailedAttempts (0) and IsManual (false) have
/// defaults. Unique indexes reject a duplicate Username, KeyHash or template Name, and a duplicate
/// IssuedCertificates SerialNumber or Thumbprint. AlertConfigs is unique on the EventType and
/// Severity pair. PublicCertificates.Thumbprint is unique only when it is not empty: many rows may
/// hold '', but two rows with the same non-empty value fail.
/// </summary>
[DbContext(typeof(TeldaBexDbContext))]
[Migration("20260525000000_InitialBaseSchema")]
public class InitialBaseSchema : Migration
{
    /// <summary>
    /// All tables are created first, then indexes, then foreign keys, so every REFERENCES target
    /// already exists whatever order the tables are listed in. The guards only test whether
    /// something exists. A table that is already present is kept as it is, even if its columns
    /// differ. A foreign key is skipped when any constraint with exactly that name exists, trailing
    /// '~' included. Delete rules differ per key. Deleting a Device cascades to its
    /// DeviceHeartbeats and sets DeviceId to NULL on its IssuedCertificates. Deleting a template
    /// that an EnrollmentRequests or PrivateCertificates row still uses fails, because those keys
    /// RESTRICT.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The template foreign key on IssuedCertificates carries the fixed name that
        // TemplateDeleteSetNull drops and re-creates.
        migrationBuilder.Sql("""
            CREATE TABLE IF NOT EXISTS "AdminUsers" (
                "Id" uuid NOT NULL,
                "Username" character varying(100) NOT NULL,
                "PasswordHash" character varying(200) NOT NULL,
                "DisplayName" character varying(200),
                "Email" text,
                "IsActive" boolean NOT NULL,
                "CreatedAt" timestamp with time zone NOT NULL,
                "PasswordResetTokenHash" text,
                "PasswordResetTokenExpiresAt" timestamp with time zone,
                "LastLoginAt" timestamp with time zone,
                CONSTRAINT "PK_AdminUsers" PRIMARY KEY ("Id")
            );
            CREATE TABLE IF NOT EXISTS "AlertConfigs" (
                "Id" uuid NOT NULL,
                "EventType" text NOT NULL,
                "IsEnabled" boolean NOT NULL,
                "ThresholdValue" integer NOT NULL,
                "SendEmail" boolean NOT NULL,
                "SendWebhook" boolean NOT NULL,
                "Severity" text NOT NULL,
                "CreatedAt" timestamp with time zone NOT NULL,
                "UpdatedAt" timestamp with time zone NOT NULL,
                CONSTRAINT "PK_AlertConfigs" PRIMARY KEY ("Id")
            );
            CREATE TABLE IF NOT EXISTS "ApiKeys" (
                "Id" uuid NOT NULL,
                "Name" character varying(200) NOT NULL,
                "Scope" text NOT NULL,
                "KeyHash" character varying(64) NOT NULL,
                "KeyPrefix" character varying(20) NOT NULL,
                "ExpiresAt" timestamp with time zone,
                "IsActive" boolean NOT NULL,
                "CreatedAt" timestamp with time zone NOT NULL,
                "LastUsedAt" timestamp with time zone,
                "CreatedBy" character varying(500),
                CONSTRAINT "PK_ApiKeys" PRIMARY KEY ("Id")
            );
            CREATE TABLE IF NOT EXISTS "AuditLog" (
                "Id" uuid NOT NULL,
                "OccurredAt" timestamp with time zone NOT NULL,
                "EventType" character varying(200) NOT NULL,
                "ActorIdentity" character varying(500),
                "ActorIpAddress" character varying(100),
                "ResourceId" uuid,
                "ResourceType" character varying(100),
                "Description" character varying(2000) NOT NULL,
                "DetailsJson" text,
                CONSTRAINT "PK_AuditLog" PRIMARY KEY ("Id")
            );
            CREATE TABLE IF NOT EXISTS "BlockedIpAddresses" (
                "Id" uuid NOT NULL,
                "IpAddress" character varying(45) NOT NULL,
                "Reason" character varying(500) NOT NULL,
                "BlockedAt" timestamp with time zone NOT NULL,
                "ExpiresAt" timestamp with time zone,
                "FailedAttempts" integer DEFAULT 0 NOT NULL,
                "LastUsernameTried" character varying(256),
                "IsManual" boolean DEFAULT false NOT NULL,
                "CreatedBy" character varying(256),
                CONSTRAINT "PK_BlockedIpAddresses" PRIMARY KEY ("Id")
            );
            CREATE TABLE IF NOT EXISTS "CertificateAuthorities" (
                "Id" uuid NOT NULL,
                "Name" character varying(200) NOT NULL,
                "SubjectDn" character varying(1000) NOT NULL,
                "CertificatePem" text NOT NULL,
                "KeyReference" character varying(500) NOT NULL,
                "KeyStorageProvider" text NOT NULL,
                "KeyAlgorithm" text NOT NULL,
                "BaseUrl" character varying(500) NOT NULL,
                "CrlPath" character varying(200) NOT NULL,
                "DeltaCrlPath" character varying(200) NOT NULL,
                "OcspPath" character varying(200) NOT NULL,
                "SerialNumber" character varying(100) NOT NULL,
                "Thumbprint" character varying(64) NOT NULL,
                "NotBefore" timestamp with time zone NOT NULL,
                "NotAfter" timestamp with time zone NOT NULL,
                "CreatedAt" timestamp with time zone NOT NULL,
                "CrlNumber" bigint NOT NULL,
                "DeltaCrlNumber" bigint NOT NULL,
                "CrlValidityHours" integer NOT NULL,
                "DeltaCrlValidityHours" integer NOT NULL,
                "LastCrlGeneratedAt" timestamp with time zone,
                "LastDeltaCrlGeneratedAt" timestamp with time zone,
                "OcspSigningCertPem" text,
                "OcspSigningKeyReference" text,
                "IsActive" boolean NOT NULL,
                CONSTRAINT "PK_CertificateAuthorities" PRIMARY KEY ("Id")
            );
            CREATE TABLE IF NOT EXISTS "CertificateTemplates" (
                "Id" uuid NOT NULL,
                "Name" character varying(100) NOT NULL,
                "Description" character varying(1000) NOT NULL,
                "ValidityDays" integer NOT NULL,
                "KeyAlgorithm" text NOT NULL,
                "MinimumKeySizeBits" integer NOT NULL,
                "KeyUsage" integer NOT NULL,
                "ExtendedKeyUsageOids" jsonb NOT NULL,
                "AllowedSanTypes" jsonb NOT NULL,
                "SubjectMapping" text NOT NULL,
                "SubjectMappingSourceField" character varying(100) NOT NULL,
                "SubjectMappingExpression" character varying(500),
                "RenewalThresholdDays" integer NOT NULL,
                "AutoEnrollEnabled" boolean NOT NULL,
                "RequiresApproval" boolean NOT NULL,
                "ValidityWarningThresholdDays" integer NOT NULL,
                "CustomExtensions" jsonb NOT NULL,
                "IsActive" boolean NOT NULL,
                "CreatedAt" timestamp with time zone NOT NULL,
                "UpdatedAt" timestamp with time zone NOT NULL,
                "IsBuiltIn" boolean NOT NULL,
                CONSTRAINT "PK_CertificateTemplates" PRIMARY KEY ("Id")
            );
            CREATE TABLE IF NOT EXISTS "DeploymentCredentials" (
                "Id" uuid NOT NULL,
                "Name" character varying(200) NOT NULL,
                "Description" character varying(1000),
                "CredentialType" character varying(30) NOT NULL,
                "ConfigJson" text NOT NULL,
                "CreatedAt" timestamp with time zone NOT NULL,
                "UpdatedAt" timestamp with time zone NOT NULL,
                CONSTRAINT "PK_DeploymentCredentials" PRIMARY KEY ("Id")
            );
            CREATE TABLE IF NOT EXISTS "DeviceHeartbeats" (
                "Id" uuid NOT NULL,
                "DeviceId" uuid NOT NULL,
                "AgentVersion" character varying(50),
                "IpAddress" character varying(100),
                "ReceivedAt" timestamp with time zone NOT NULL,
                CONSTRAINT "PK_DeviceHeartbeats" PRIMARY KEY ("Id")
            );
            CREATE TABLE IF NOT EXISTS "Devices" (
                "Id" uuid NOT NULL,
                "Fqdn" character varying(500) NOT NULL,
                "Platform" character varying(50),
                "OsVersion" character varying(200),
                "HardwareUuid" character varying(200),
                "Domain" character varying(500),
                "LastHeartbeatAt" timestamp with time zone,
                "LastEnrollmentAt" timestamp with time zone,
                "IsDecommissioned" boolean NOT NULL,
                "DecommissionedAt" timestamp with time zone,
                "RegisteredAt" timestamp with time zone NOT NULL,
                "IsActive" boolean NOT NULL,
                CONSTRAINT "PK_Devices" PRIMARY KEY ("Id")
            );
            CREATE TABLE IF NOT EXISTS "EnrollmentApprovalRuleRuns" (
                "Id" uuid NOT NULL,
                "RuleId" uuid NOT NULL,
                "EnrollmentRequestId" uuid NOT NULL,
                "ActionTaken" integer NOT NULL,
                "Notes" text,
                "OccurredAt" timestamp with time zone NOT NULL,
                CONSTRAINT "PK_EnrollmentApprovalRuleRuns" PRIMARY KEY ("Id")
            );
            CREATE TABLE IF NOT EXISTS "EnrollmentApprovalRules" (
                "Id" uuid NOT NULL,
                "Name" text NOT NULL,
                "Description" text NOT NULL,
                "IsEnabled" boolean NOT NULL,
                "Priority" integer NOT NULL,
                "Action" integer NOT NULL,
                "FqdnPattern" text,
                "SubjectPattern" text,
                "TemplateId" uuid,
                "AllowedProtocol" integer,
                "IpCidr" text,
                "CreatedAt" timestamp with time zone NOT NULL,
                "UpdatedAt" timestamp with time zone NOT NULL,
                CONSTRAINT "PK_EnrollmentApprovalRules" PRIMARY KEY ("Id")
            );
            CREATE TABLE IF NOT EXISTS "EnrollmentRequests" (
                "Id" uuid NOT NULL,
                "TemplateId" uuid NOT NULL,
                "CsrPem" text NOT NULL,
                "DeviceId" uuid,
                "MetadataJson" text,
                "Protocol" text NOT NULL,
                "Status" text NOT NULL,
                "RequestedBy" character varying(500),
                "RequestorIpAddress" character varying(100),
                "RequestedAt" timestamp with time zone NOT NULL,
                "ReviewedAt" timestamp with time zone,
                "ReviewedBy" character varying(500),
                "ReviewComment" character varying(1000),
                "IssuedCertificateSerial" character varying(100),
                "AdSecurityIdentifier" character varying(184),
                CONSTRAINT "PK_EnrollmentRequests" PRIMARY KEY ("Id")
            );
            CREATE TABLE IF NOT EXISTS "IssuedCertificates" (
                "Id" uuid NOT NULL,
                "CertificateAuthorityId" uuid NOT NULL,
                "TemplateId" uuid,
                "SerialNumber" character varying(100) NOT NULL,
                "Thumbprint" character varying(64) NOT NULL,
                "SubjectDn" character varying(1000) NOT NULL,
                "CertificatePem" text NOT NULL,
                "SubjectAlternativeNames" jsonb NOT NULL,
                "NotBefore" timestamp with time zone NOT NULL,
                "NotAfter" timestamp with time zone NOT NULL,
                "Status" text NOT NULL,
                "IssuedAt" timestamp with time zone NOT NULL,
                "IssuedVia" text NOT NULL,
                "KeyAlgorithm" text NOT NULL,
                "KeySizeBits" integer NOT NULL,
                "DeviceId" uuid,
                "UserPrincipalName" character varying(500),
                "MachineFqdn" character varying(500),
                "EnrollmentMetadataJson" text,
                "RevokedAt" timestamp with time zone,
                "RevocationReason" text,
                "RevocationComment" character varying(1000),
                "RenewedFromSerial" character varying(100),
                "EncryptedPfxBase64" text,
                CONSTRAINT "PK_IssuedCertificates" PRIMARY KEY ("Id")
            );
            CREATE TABLE IF NOT EXISTS "NotificationDeliveries" (
                "Id" uuid NOT NULL,
                "NotificationId" uuid NOT NULL,
                "Channel" text NOT NULL,
                "Recipient" character varying(500) NOT NULL,
                "Status" text NOT NULL,
                "Attempts" integer NOT NULL,
                "MaxAttempts" integer NOT NULL,
                "NextAttemptAt" timestamp with time zone NOT NULL,
                "LastAttemptAt" timestamp with time zone,
                "LastError" character varying(2000),
                "CreatedAt" timestamp with time zone NOT NULL,
                "CompletedAt" timestamp with time zone,
                CONSTRAINT "PK_NotificationDeliveries" PRIMARY KEY ("Id")
            );
            CREATE TABLE IF NOT EXISTS "Notifications" (
                "Id" uuid NOT NULL,
                "EventType" text NOT NULL,
                "Severity" text NOT NULL,
                "Title" character varying(500) NOT NULL,
                "Message" character varying(2000) NOT NULL,
                "RelatedResourceId" uuid,
                "RelatedResourceType" character varying(100),
                "IsRead" boolean NOT NULL,
                "ReadAt" timestamp with time zone,
                "CreatedAt" timestamp with time zone NOT NULL,
                CONSTRAINT "PK_Notifications" PRIMARY KEY ("Id")
            );
            CREATE TABLE IF NOT EXISTS "PowerShellScripts" (
                "Id" uuid NOT NULL,
                "Name" character varying(200) NOT NULL,
                "Description" character varying(1000) NOT NULL,
                "ScriptContent" text NOT NULL,
                "Version" integer NOT NULL,
                "CreatedAt" timestamp with time zone NOT NULL,
                "UpdatedAt" timestamp with time zone NOT NULL,
                "CreatedBy" character varying(500),
                CONSTRAINT "PK_PowerShellScripts" PRIMARY KEY ("Id")
            );
            CREATE TABLE IF NOT EXISTS "PrivateCertificates" (
                "Id" uuid NOT NULL,
                "Name" character varying(200) NOT NULL,
                "TemplateId" uuid NOT NULL,
                "OverrideCaId" uuid,
                "CommonName" character varying(500) NOT NULL,
                "SubjectAlternativeNamesJson" jsonb,
                "LatestEnrollmentRequestId" uuid,
                "IssuedCertificateId" uuid,
                "AutoRenew" boolean NOT NULL,
                "CreatedBy" character varying(200),
                "CreatedAt" timestamp with time zone NOT NULL,
                "UpdatedAt" timestamp with time zone NOT NULL,
                CONSTRAINT "PK_PrivateCertificates" PRIMARY KEY ("Id")
            );
            CREATE TABLE IF NOT EXISTS "PublicCertificates" (
                "Id" uuid NOT NULL,
                "CommonName" character varying(500) NOT NULL,
                "SubjectAlternativeNames" jsonb NOT NULL,
                "Thumbprint" character varying(128) NOT NULL,
                "SerialNumber" character varying(128) NOT NULL,
                "IssuingCa" character varying(500) NOT NULL,
                "CertificatePem" text NOT NULL,
                "EncryptedPfxBase64" text,
                "NotBefore" timestamp with time zone,
                "NotAfter" timestamp with time zone,
                "RenewalProvider" character varying(50) NOT NULL,
                "RenewalConfigJson" text,
                "RenewalTriggerDays" integer NOT NULL,
                "IsActive" boolean NOT NULL,
                "CreatedAt" timestamp with time zone NOT NULL,
                "UpdatedAt" timestamp with time zone NOT NULL,
                "LastRenewedAt" timestamp with time zone,
                "LastDeployedAt" timestamp with time zone,
                CONSTRAINT "PK_PublicCertificates" PRIMARY KEY ("Id")
            );
            CREATE TABLE IF NOT EXISTS "RevocationRecords" (
                "Id" uuid NOT NULL,
                "IssuedCertificateId" uuid NOT NULL,
                "Reason" text NOT NULL,
                "Comment" character varying(1000),
                "RevokedAt" timestamp with time zone NOT NULL,
                "TriggeredBy" character varying(200),
                "ActorIdentity" character varying(500),
                "IsSuspension" boolean NOT NULL,
                "HoldLiftedAt" timestamp with time zone,
                CONSTRAINT "PK_RevocationRecords" PRIMARY KEY ("Id")
            );
            CREATE TABLE IF NOT EXISTS "RevocationRuleRuns" (
                "Id" uuid NOT NULL,
                "RevocationRuleId" uuid NOT NULL,
                "StartedAt" timestamp with time zone NOT NULL,
                "CompletedAt" timestamp with time zone,
                "CertificatesEvaluated" integer NOT NULL,
                "CertificatesRevoked" integer NOT NULL,
                "CertificatesSuspended" integer NOT NULL,
                "AlertsRaised" integer NOT NULL,
                "Succeeded" boolean NOT NULL,
                "ErrorMessage" character varying(2000),
                CONSTRAINT "PK_RevocationRuleRuns" PRIMARY KEY ("Id")
            );
            CREATE TABLE IF NOT EXISTS "RevocationRules" (
                "Id" uuid NOT NULL,
                "RuleType" character varying(100) NOT NULL,
                "Description" character varying(500) NOT NULL,
                "ConfigJson" text,
                "Action" text NOT NULL,
                "IsEnabled" boolean NOT NULL,
                "CreatedAt" timestamp with time zone NOT NULL,
                "UpdatedAt" timestamp with time zone NOT NULL,
                CONSTRAINT "PK_RevocationRules" PRIMARY KEY ("Id")
            );
            CREATE TABLE IF NOT EXISTS "ScepChallenges" (
                "Id" uuid NOT NULL,
                "TemplateId" uuid NOT NULL,
                "Token" text NOT NULL,
                "DeviceHint" text,
                "RequestorIpAddress" text,
                "CreatedBy" text,
                "ExpiresAt" timestamp with time zone NOT NULL,
                "ConsumedAt" timestamp with time zone,
                "IssuedCertificateSerial" text,
                "EnrollmentRequestId" uuid,
                "IsRevoked" boolean NOT NULL,
                "RevokedAt" timestamp with time zone,
                "CreatedAt" timestamp with time zone NOT NULL,
                "ExpectedIdentityField" integer,
                "ExpectedIdentityValue" text,
                CONSTRAINT "PK_ScepChallenges" PRIMARY KEY ("Id")
            );
            CREATE INDEX IF NOT EXISTS "IX_AdminUsers_IsActive" ON "AdminUsers" ("IsActive");
            CREATE UNIQUE INDEX IF NOT EXISTS "IX_AdminUsers_Username" ON "AdminUsers" ("Username");
            CREATE UNIQUE INDEX IF NOT EXISTS "IX_AlertConfigs_EventType_Severity" ON "AlertConfigs" ("EventType", "Severity");
            CREATE INDEX IF NOT EXISTS "IX_AlertConfigs_IsEnabled" ON "AlertConfigs" ("IsEnabled");
            CREATE INDEX IF NOT EXISTS "IX_ApiKeys_IsActive" ON "ApiKeys" ("IsActive");
            CREATE UNIQUE INDEX IF NOT EXISTS "IX_ApiKeys_KeyHash" ON "ApiKeys" ("KeyHash");
            CREATE INDEX IF NOT EXISTS "IX_ApiKeys_KeyPrefix" ON "ApiKeys" ("KeyPrefix");
            CREATE INDEX IF NOT EXISTS "IX_AuditLog_ActorIdentity" ON "AuditLog" ("ActorIdentity");
            CREATE INDEX IF NOT EXISTS "IX_AuditLog_EventType" ON "AuditLog" ("EventType");
            CREATE INDEX IF NOT EXISTS "IX_AuditLog_OccurredAt" ON "AuditLog" ("OccurredAt");
            CREATE INDEX IF NOT EXISTS "IX_AuditLog_ResourceId" ON "AuditLog" ("ResourceId");
            CREATE INDEX IF NOT EXISTS "IX_AuditLog_ResourceType_ResourceId" ON "AuditLog" ("ResourceType", "ResourceId");
            CREATE INDEX IF NOT EXISTS "IX_BlockedIpAddresses_ExpiresAt" ON "BlockedIpAddresses" ("ExpiresAt");
            CREATE INDEX IF NOT EXISTS "IX_BlockedIpAddresses_IpAddress" ON "BlockedIpAddresses" ("IpAddress");
            CREATE INDEX IF NOT EXISTS "IX_CertificateAuthorities_IsActive" ON "CertificateAuthorities" ("IsActive");
            CREATE UNIQUE INDEX IF NOT EXISTS "IX_CertificateAuthorities_Thumbprint" ON "CertificateAuthorities" ("Thumbprint");
            CREATE INDEX IF NOT EXISTS "IX_CertificateTemplates_IsActive" ON "CertificateTemplates" ("IsActive");
            CREATE INDEX IF NOT EXISTS "IX_CertificateTemplates_IsBuiltIn" ON "CertificateTemplates" ("IsBuiltIn");
            CREATE UNIQUE INDEX IF NOT EXISTS "IX_CertificateTemplates_Name" ON "CertificateTemplates" ("Name");
            CREATE INDEX IF NOT EXISTS "IX_DeploymentCredentials_Name" ON "DeploymentCredentials" ("Name");
            CREATE INDEX IF NOT EXISTS "IX_DeviceHeartbeats_DeviceId" ON "DeviceHeartbeats" ("DeviceId");
            CREATE INDEX IF NOT EXISTS "IX_DeviceHeartbeats_ReceivedAt" ON "DeviceHeartbeats" ("ReceivedAt");
            CREATE INDEX IF NOT EXISTS "IX_Devices_Domain" ON "Devices" ("Domain");
            CREATE INDEX IF NOT EXISTS "IX_Devices_Fqdn" ON "Devices" ("Fqdn");
            CREATE INDEX IF NOT EXISTS "IX_Devices_HardwareUuid" ON "Devices" ("HardwareUuid");
            CREATE INDEX IF NOT EXISTS "IX_Devices_IsActive" ON "Devices" ("IsActive");
            CREATE INDEX IF NOT EXISTS "IX_Devices_LastHeartbeatAt" ON "Devices" ("LastHeartbeatAt");
            CREATE INDEX IF NOT EXISTS "IX_EnrollmentApprovalRuleRuns_RuleId" ON "EnrollmentApprovalRuleRuns" ("RuleId");
            CREATE INDEX IF NOT EXISTS "IX_EnrollmentApprovalRules_TemplateId" ON "EnrollmentApprovalRules" ("TemplateId");
            CREATE INDEX IF NOT EXISTS "IX_EnrollmentRequests_DeviceId" ON "EnrollmentRequests" ("DeviceId");
            CREATE INDEX IF NOT EXISTS "IX_EnrollmentRequests_RequestedAt" ON "EnrollmentRequests" ("RequestedAt");
            CREATE INDEX IF NOT EXISTS "IX_EnrollmentRequests_Status" ON "EnrollmentRequests" ("Status");
            CREATE INDEX IF NOT EXISTS "IX_EnrollmentRequests_TemplateId" ON "EnrollmentRequests" ("TemplateId");
            CREATE INDEX IF NOT EXISTS "IX_IssuedCertificates_CertificateAuthorityId_Status" ON "IssuedCertificates" ("CertificateAuthorityId", "Status");
            CREATE INDEX IF NOT EXISTS "IX_IssuedCertificates_DeviceId" ON "IssuedCertificates" ("DeviceId");
            CREATE INDEX IF NOT EXISTS "IX_IssuedCertificates_IssuedAt" ON "IssuedCertificates" ("IssuedAt");
            CREATE INDEX IF NOT EXISTS "IX_IssuedCertificates_MachineFqdn" ON "IssuedCertificates" ("MachineFqdn");
            CREATE INDEX IF NOT EXISTS "IX_IssuedCertificates_NotAfter" ON "IssuedCertificates" ("NotAfter");
            CREATE UNIQUE INDEX IF NOT EXISTS "IX_IssuedCertificates_SerialNumber" ON "IssuedCertificates" ("SerialNumber");
            CREATE INDEX IF NOT EXISTS "IX_IssuedCertificates_Status" ON "IssuedCertificates" ("Status");
            CREATE INDEX IF NOT EXISTS "IX_IssuedCertificates_TemplateId" ON "IssuedCertificates" ("TemplateId");
            CREATE UNIQUE INDEX IF NOT EXISTS "IX_IssuedCertificates_Thumbprint" ON "IssuedCertificates" ("Thumbprint");
            CREATE INDEX IF NOT EXISTS "IX_IssuedCertificates_UserPrincipalName" ON "IssuedCertificates" ("UserPrincipalName");
            CREATE INDEX IF NOT EXISTS "IX_NotificationDeliveries_CreatedAt" ON "NotificationDeliveries" ("CreatedAt");
            CREATE INDEX IF NOT EXISTS "IX_NotificationDeliveries_NotificationId" ON "NotificationDeliveries" ("NotificationId");
            CREATE INDEX IF NOT EXISTS "IX_NotificationDeliveries_Status_NextAttemptAt" ON "NotificationDeliveries" ("Status", "NextAttemptAt");
            CREATE INDEX IF NOT EXISTS "IX_Notifications_CreatedAt" ON "Notifications" ("CreatedAt");
            CREATE INDEX IF NOT EXISTS "IX_Notifications_IsRead" ON "Notifications" ("IsRead");
            CREATE INDEX IF NOT EXISTS "IX_Notifications_Severity" ON "Notifications" ("Severity");
            CREATE UNIQUE INDEX IF NOT EXISTS "IX_PowerShellScripts_Name" ON "PowerShellScripts" ("Name");
            CREATE INDEX IF NOT EXISTS "IX_PrivateCertificates_CreatedAt" ON "PrivateCertificates" ("CreatedAt");
            CREATE INDEX IF NOT EXISTS "IX_PrivateCertificates_IssuedCertificateId" ON "PrivateCertificates" ("IssuedCertificateId");
            CREATE INDEX IF NOT EXISTS "IX_PrivateCertificates_LatestEnrollmentRequestId" ON "PrivateCertificates" ("LatestEnrollmentRequestId");
            CREATE INDEX IF NOT EXISTS "IX_PrivateCertificates_OverrideCaId" ON "PrivateCertificates" ("OverrideCaId");
            CREATE INDEX IF NOT EXISTS "IX_PrivateCertificates_TemplateId" ON "PrivateCertificates" ("TemplateId");
            CREATE INDEX IF NOT EXISTS "IX_PublicCertificates_CommonName" ON "PublicCertificates" ("CommonName");
            CREATE INDEX IF NOT EXISTS "IX_PublicCertificates_IsActive" ON "PublicCertificates" ("IsActive");
            CREATE INDEX IF NOT EXISTS "IX_PublicCertificates_NotAfter" ON "PublicCertificates" ("NotAfter");
            CREATE UNIQUE INDEX IF NOT EXISTS "IX_PublicCertificates_Thumbprint" ON "PublicCertificates" ("Thumbprint") WHERE (("Thumbprint")::text <> ''::text);
            CREATE INDEX IF NOT EXISTS "IX_RevocationRecords_IssuedCertificateId" ON "RevocationRecords" ("IssuedCertificateId");
            CREATE INDEX IF NOT EXISTS "IX_RevocationRecords_RevokedAt" ON "RevocationRecords" ("RevokedAt");
            CREATE INDEX IF NOT EXISTS "IX_RevocationRuleRuns_RevocationRuleId" ON "RevocationRuleRuns" ("RevocationRuleId");
            CREATE INDEX IF NOT EXISTS "IX_RevocationRuleRuns_StartedAt" ON "RevocationRuleRuns" ("StartedAt");
            CREATE INDEX IF NOT EXISTS "IX_RevocationRules_IsEnabled" ON "RevocationRules" ("IsEnabled");
            CREATE UNIQUE INDEX IF NOT EXISTS "IX_RevocationRules_RuleType" ON "RevocationRules" ("RuleType");
            DO $$ BEGIN
                IF NOT EXISTS (SELECT 1 FROM pg_constraint WHERE conname = 'FK_DeviceHeartbeats_Devices_DeviceId') THEN
                    ALTER TABLE "DeviceHeartbeats" ADD CONSTRAINT "FK_DeviceHeartbeats_Devices_DeviceId" FOREIGN KEY ("DeviceId") REFERENCES "Devices"("Id") ON DELETE CASCADE;
                END IF;
            END $$;
            DO $$ BEGIN
                IF NOT EXISTS (SELECT 1 FROM pg_constraint WHERE conname = 'FK_EnrollmentApprovalRuleRuns_EnrollmentApprovalRules_RuleId') THEN
                    ALTER TABLE "EnrollmentApprovalRuleRuns" ADD CONSTRAINT "FK_EnrollmentApprovalRuleRuns_EnrollmentApprovalRules_RuleId" FOREIGN KEY ("RuleId") REFERENCES "EnrollmentApprovalRules"("Id") ON DELETE CASCADE;
                END IF;
            END $$;
            DO $$ BEGIN
                IF NOT EXISTS (SELECT 1 FROM pg_constraint WHERE conname = 'FK_EnrollmentApprovalRules_CertificateTemplates_TemplateId') THEN
                    ALTER TABLE "EnrollmentApprovalRules" ADD CONSTRAINT "FK_EnrollmentApprovalRules_CertificateTemplates_TemplateId" FOREIGN KEY ("TemplateId") REFERENCES "CertificateTemplates"("Id");
                END IF;
            END $$;
            DO $$ BEGIN
                IF NOT EXISTS (SELECT 1 FROM pg_constraint WHERE conname = 'FK_EnrollmentRequests_CertificateTemplates_TemplateId') THEN
                    ALTER TABLE "EnrollmentRequests" ADD CONSTRAINT "FK_EnrollmentRequests_CertificateTemplates_TemplateId" FOREIGN KEY ("TemplateId") REFERENCES "CertificateTemplates"("Id") ON DELETE RESTRICT;
                END IF;
            END $$;
            DO $$ BEGIN
                IF NOT EXISTS (SELECT 1 FROM pg_constraint WHERE conname = 'FK_IssuedCertificates_CertificateAuthorities_CertificateAuthor~') THEN
                    ALTER TABLE "IssuedCertificates" ADD CONSTRAINT "FK_IssuedCertificates_CertificateAuthorities_CertificateAuthor~" FOREIGN KEY ("CertificateAuthorityId") REFERENCES "CertificateAuthorities"("Id") ON DELETE RESTRICT;
                END IF;
            END $$;
            DO $$ BEGIN
                IF NOT EXISTS (SELECT 1 FROM pg_constraint WHERE conname = 'FK_IssuedCertificates_CertificateTemplates') THEN
                    ALTER TABLE "IssuedCertificates" ADD CONSTRAINT "FK_IssuedCertificates_CertificateTemplates" FOREIGN KEY ("TemplateId") REFERENCES "CertificateTemplates"("Id") ON DELETE SET NULL;
                END IF;
            END $$;
            DO $$ BEGIN
                IF NOT EXISTS (SELECT 1 FROM pg_constraint WHERE conname = 'FK_IssuedCertificates_Devices_DeviceId') THEN
                    ALTER TABLE "IssuedCertificates" ADD CONSTRAINT "FK_IssuedCertificates_Devices_DeviceId" FOREIGN KEY ("DeviceId") REFERENCES "Devices"("Id") ON DELETE SET NULL;
                END IF;
            END $$;
            DO $$ BEGIN
                IF NOT EXISTS (SELECT 1 FROM pg_constraint WHERE conname = 'FK_PrivateCertificates_CertificateAuthorities_OverrideCaId') THEN
                    ALTER TABLE "PrivateCertificates" ADD CONSTRAINT "FK_PrivateCertificates_CertificateAuthorities_OverrideCaId" FOREIGN KEY ("OverrideCaId") REFERENCES "CertificateAuthorities"("Id") ON DELETE RESTRICT;
                END IF;
            END $$;
            DO $$ BEGIN
                IF NOT EXISTS (SELECT 1 FROM pg_constraint WHERE conname = 'FK_PrivateCertificates_CertificateTemplates_TemplateId') THEN
                    ALTER TABLE "PrivateCertificates" ADD CONSTRAINT "FK_PrivateCertificates_CertificateTemplates_TemplateId" FOREIGN KEY ("TemplateId") REFERENCES "CertificateTemplates"("Id") ON DELETE RESTRICT;
                END IF;
            END $$;
            DO $$ BEGIN
                IF NOT EXISTS (SELECT 1 FROM pg_constraint WHERE conname = 'FK_PrivateCertificates_EnrollmentRequests_LatestEnrollmentRequ~') THEN
                    ALTER TABLE "PrivateCertificates" ADD CONSTRAINT "FK_PrivateCertificates_EnrollmentRequests_LatestEnrollmentRequ~" FOREIGN KEY ("LatestEnrollmentRequestId") REFERENCES "EnrollmentRequests"("Id") ON DELETE SET NULL;
                END IF;
            END $$;
            DO $$ BEGIN
                IF NOT EXISTS (SELECT 1 FROM pg_constraint WHERE conname = 'FK_PrivateCertificates_IssuedCertificates_IssuedCertificateId') THEN
                    ALTER TABLE "PrivateCertificates" ADD CONSTRAINT "FK_PrivateCertificates_IssuedCertificates_IssuedCertificateId" FOREIGN KEY ("IssuedCertificateId") REFERENCES "IssuedCertificates"("Id") ON DELETE SET NULL;
                END IF;
            END $$;
            DO $$ BEGIN
                IF NOT EXISTS (SELECT 1 FROM pg_constraint WHERE conname = 'FK_RevocationRecords_IssuedCertificates_IssuedCertificateId') THEN
                    ALTER TABLE "RevocationRecords" ADD CONSTRAINT "FK_RevocationRecords_IssuedCertificates_IssuedCertificateId" FOREIGN KEY ("IssuedCertificateId") REFERENCES "IssuedCertificates"("Id") ON DELETE CASCADE;
                END IF;
            END $$;
            DO $$ BEGIN
                IF NOT EXISTS (SELECT 1 FROM pg_constraint WHERE conname = 'FK_RevocationRuleRuns_RevocationRules_RevocationRuleId') THEN
                    ALTER TABLE "RevocationRuleRuns" ADD CONSTRAINT "FK_RevocationRuleRuns_RevocationRules_RevocationRuleId" FOREIGN KEY ("RevocationRuleId") REFERENCES "RevocationRules"("Id") ON DELETE CASCADE;
                END IF;
            END $$;
            """);
    }

    /// <summary>
    /// Drops the 23 tables that Up creates, along with all their rows. IF EXISTS lets tables that
    /// are already gone pass. CASCADE also drops constraints in other tables that reference a
    /// dropped table, so the listed order does not have to follow the foreign keys.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // For example, dropping DeploymentCredentials with CASCADE removes
        // FK_DeploymentTargets_DeploymentCredentials_CredentialId but leaves DeploymentTargets and
        // its CredentialId column in place. Dropping AdminUsers takes its SsoProviderId column and
        // FK_AdminUsers_SsoProviders with it.
        migrationBuilder.Sql("""
            DROP TABLE IF EXISTS "ScepChallenges" CASCADE;
            DROP TABLE IF EXISTS "RevocationRules" CASCADE;
            DROP TABLE IF EXISTS "RevocationRuleRuns" CASCADE;
            DROP TABLE IF EXISTS "RevocationRecords" CASCADE;
            DROP TABLE IF EXISTS "PublicCertificates" CASCADE;
            DROP TABLE IF EXISTS "PrivateCertificates" CASCADE;
            DROP TABLE IF EXISTS "PowerShellScripts" CASCADE;
            DROP TABLE IF EXISTS "Notifications" CASCADE;
            DROP TABLE IF EXISTS "NotificationDeliveries" CASCADE;
            DROP TABLE IF EXISTS "IssuedCertificates" CASCADE;
            DROP TABLE IF EXISTS "EnrollmentRequests" CASCADE;
            DROP TABLE IF EXISTS "EnrollmentApprovalRules" CASCADE;
            DROP TABLE IF EXISTS "EnrollmentApprovalRuleRuns" CASCADE;
            DROP TABLE IF EXISTS "Devices" CASCADE;
            DROP TABLE IF EXISTS "DeviceHeartbeats" CASCADE;
            DROP TABLE IF EXISTS "DeploymentCredentials" CASCADE;
            DROP TABLE IF EXISTS "CertificateTemplates" CASCADE;
            DROP TABLE IF EXISTS "CertificateAuthorities" CASCADE;
            DROP TABLE IF EXISTS "BlockedIpAddresses" CASCADE;
            DROP TABLE IF EXISTS "AuditLog" CASCADE;
            DROP TABLE IF EXISTS "ApiKeys" CASCADE;
            DROP TABLE IF EXISTS "AlertConfigs" CASCADE;
            DROP TABLE IF EXISTS "AdminUsers" CASCADE;
            """);
    }

    /// <summary>
    /// Adds nothing to the model builder.
    /// </summary>
    protected override void BuildTargetModel(ModelBuilder modelBuilder) { }
}
