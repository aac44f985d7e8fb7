/*
 * Holds server-wide settings as a single row. Plain columns cover URL, locale, retention, session,
 * MFA and enrolment values. Each structured block (server, CRL, licensing, agent defaults, mail,
 * security, forwarded headers, syslog, webhook) is kept as a JSON string column, and a matching
 * JsonIgnore property turns that column into a typed object and back. Those properties work on the
 * JSON text each time they are used and keep no cached object.
 */
using System.Text.Json.Serialization;

namespace Syvanex.TeldaBex.Core.Models;

public sealed class SystemSettings
{
    // Singleton — only one row ever exists, use a well-known Guid
    public static readonly Guid SingletonId = new("00000000-0000-0000-0000-000000000001");

    /// <summary>
    /// Every new instance takes SingletonId as its Id, so a freshly built settings object points at
    /// the same single row rather than creating another.
    /// </summary>
    public Guid Id { get; init; } = SingletonId;

    public string? ServerUrl { get; set; }
    public string? TimeZoneId { get; set; }
    public string? DateLocale { get; set; }
    public string? DateFormat { get; set; }
    public string? TimeFormat { get; set; }

    public string? EulaAcceptedVersion { get; set; }
    public DateTime? EulaAcceptedAtUtc { get; set; }
    public string? EulaAcceptedBy { get; set; }

    /// <summary>
    /// Audit and log-file retention both default to 90 days, and sessions time out after 30
    /// minutes.
    /// </summary>
    public int AuditLogRetentionDays { get; set; } = 90;
    public int LogFileRetentionDays { get; set; } = 90;
    public int SessionTimeoutMinutes { get; set; } = 30;
    public bool EnforceHostHeaderPinning { get; set; }

    /// <summary>
    /// LogLevel is a free-form string, and nothing in this class checks it against a list of
    /// levels.
    /// </summary>
    public string LogLevel { get; set; } = "Information";

    /// How many days revoked certificates are retained.
    public int RevokedCertRetentionDays { get; set; } = 730;

    /// <summary>
    /// Device cleanup is off by default. DeviceCleanupInactiveDays (30) is stored whether or not
    /// cleanup is enabled.
    /// </summary>
    public bool DeviceCleanupEnabled { get; set; }
    public int DeviceCleanupInactiveDays { get; set; } = 30;

    /// When true, admin accounts are required to complete TOTP verification
    /// after password authentication.
    public bool MfaRequired { get; set; }

    /// <summary>
    /// MfaLocalAccountsOnly and MfaTrustBrowserEnabled default to true, while MfaRequired defaults
    /// to false.
    /// </summary>
    public bool MfaLocalAccountsOnly { get; set; } = true;
    public bool MfaTrustBrowserEnabled { get; set; } = true;

    // ── Kestrel server ─────────────────────────────────────────────────────────
    public string? ServerSettingsJson { get; set; }

    /// <summary>
    /// The getter deserializes ServerSettingsJson anew on every read, so changing a property on the
    /// returned object does not change the column. For example, settings.ServerSettings.HttpPort =
    /// 8080 is lost, and the caller must assign the whole object back. A null column, or JSON
    /// holding the literal null, gives a default KestrelServerSettings, and malformed JSON makes
    /// JsonSerializer throw.
    /// </summary>
    [JsonIgnore]
    public KestrelServerSettings ServerSettings
    {
        get => ServerSettingsJson is null
            ? new KestrelServerSettings()
            : System.Text.Json.JsonSerializer.Deserialize<KestrelServerSettings>(ServerSettingsJson) ?? new();
        // Assigning null stores the text null, and the getter then turns that back into a default
        // object.
        set => ServerSettingsJson = System.Text.Json.JsonSerializer.Serialize(value);
    }

    // ── CRL Publisher ──────────────────────────────────────────────────────────
    public string? CrlSettingsJson { get; set; }

    /// <summary>
    /// Works the same way as ServerSettings: each read makes a fresh CrlSettings, so changes
    /// persist only by assigning the object back.
    /// </summary>
    [JsonIgnore]
    public CrlSettings CrlPublisherSettings
    {
        get => CrlSettingsJson is null
            ? new CrlSettings()
            : System.Text.Json.JsonSerializer.Deserialize<CrlSettings>(CrlSettingsJson) ?? new();
        set => CrlSettingsJson = System.Text.Json.JsonSerializer.Serialize(value);
    }

    // ── Licensing ──────────────────────────────────────────────────────────────
    public string? LicensingSettingsJson { get; set; }

    /// Deserialized licensing settings; null when using compiled Syvanex defaults.
    [JsonIgnore]
    public Licensing.LicensingSettings? LicensingConfig
    {
        // Unlike the other blocks, a null column returns null here instead of a default object.
        // The setter writes a real null back to the column for a null value, so null round-trips
        // as meaning that no licensing settings are stored.
        get => LicensingSettingsJson is null
            ? null
            : System.Text.Json.JsonSerializer.Deserialize<Licensing.LicensingSettings>(LicensingSettingsJson);
        set => LicensingSettingsJson = value is null
            ? null
            : System.Text.Json.JsonSerializer.Serialize(value);
    }

    // ── Enrolment ─────────────────────────────────────────────────────────────
    /// SHA-256 hex of the raw enrolment token; the raw value is never stored.
    public string? EnrolmentTokenHash { get; set; }

    /// Stable site identifier embedded in install bundles and used by agents during enrolment.
    public Guid SiteId { get; set; } = Guid.NewGuid();

    /// UTC timestamp after which agents must not use the enrolment token.
    public DateTime EnrolmentTokenExpiresAt { get; set; } = DateTime.UtcNow.AddDays(365);

    /// UTC timestamp of the most recent enrolment token generation or rotation.
    public DateTime EnrolmentTokenGeneratedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// When AgentDefaultsJson is null, the getter returns an AgentDefaultSettings whose intervals
    /// and key sizes are all 0 and whose template ids are empty, because that class sets no
    /// defaults of its own.
    /// </summary>
    public string? AgentDefaultsJson { get; set; }

    [JsonIgnore]
    public AgentDefaultSettings AgentDefaults
    {
        get => AgentDefaultsJson is null
            ? new AgentDefaultSettings()
            : System.Text.Json.JsonSerializer.Deserialize<AgentDefaultSettings>(AgentDefaultsJson) ?? new();
        set => AgentDefaultsJson = System.Text.Json.JsonSerializer.Serialize(value);
    }

    // ── Mail ───────────────────────────────────────────────────────────────────
    public string? MailSettingsJson { get; set; }

    /// <summary>
    /// A null column yields MailSettings with Provider set to None. As with the other blocks, edits
    /// must be assigned back to reach MailSettingsJson.
    /// </summary>
    [JsonIgnore]
    public MailSettings MailConfig
    {
        get => MailSettingsJson is null
            ? new MailSettings()
            : System.Text.Json.JsonSerializer.Deserialize<MailSettings>(MailSettingsJson) ?? new();
        set => MailSettingsJson = System.Text.Json.JsonSerializer.Serialize(value);
    }

    public string? SecuritySettingsJson { get; set; }

    /// <summary>
    /// A null column yields the SecuritySettings defaults, such as a minimum password length of 8
    /// and IP blocking switched on.
    /// </summary>
    [JsonIgnore]
    public SecuritySettings SecurityConfig
    {
        get => SecuritySettingsJson is null
            ? new SecuritySettings()
            : System.Text.Json.JsonSerializer.Deserialize<SecuritySettings>(SecuritySettingsJson) ?? new();
        set => SecuritySettingsJson = System.Text.Json.JsonSerializer.Serialize(value);
    }

    public string? ForwardedHeadersSettingsJson { get; set; }

    [JsonIgnore]
    public ForwardedHeadersSettings? ForwardedHeadersConfig
    {
        // Like LicensingConfig, this is nullable. A null column returns null, and assigning null
        // clears the column instead of storing defaults.
        get => ForwardedHeadersSettingsJson is null ? null
            : System.Text.Json.JsonSerializer.Deserialize<ForwardedHeadersSettings>(ForwardedHeadersSettingsJson);
        set => ForwardedHeadersSettingsJson = value is null ? null
            : System.Text.Json.JsonSerializer.Serialize(value);
    }

    // ── Syslog ────────────────────────────────────────────────────────────────
    public string? SyslogSettingsJson { get; set; }

    [JsonIgnore]
    public SyslogSettings SyslogConfig
    {
        // Each read deserializes SyslogSettingsJson into a new object, and a null column or null
        // JSON gives a default SyslogSettings.
        get => SyslogSettingsJson is null
            ? new SyslogSettings()
            : System.Text.Json.JsonSerializer.Deserialize<SyslogSettings>(SyslogSettingsJson) ?? new();
        set => SyslogSettingsJson = System.Text.Json.JsonSerializer.Serialize(value);
    }

    // ── Webhook ───────────────────────────────────────────────────────────────
    public string? WebhookSettingsJson { get; set; }

    [JsonIgnore]
    public WebhookSettings WebhookConfig
    {
        // Each read deserializes WebhookSettingsJson into a new object, and a null column or null
        // JSON gives a default WebhookSettings.
        get => WebhookSettingsJson is null
            ? new WebhookSettings()
            : System.Text.Json.JsonSerializer.Deserialize<WebhookSettings>(WebhookSettingsJson) ?? new();
        set => WebhookSettingsJson = System.Text.Json.JsonSerializer.Serialize(value);
    }

    /// <summary>
    /// UpdatedBy and UpdatedAt are plain fields, and nothing in this class sets them when a
    /// settings block is assigned.
    /// </summary>
    public string? UpdatedBy { get; set; }
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
