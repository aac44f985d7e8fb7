/*
 * Defines the agent's local settings, grouped by worker (server connection, heartbeat, state,
 * enrolment, renewal, deployment). Each property carries a default, so a key missing from the
 * config keeps the value here. Every nested group is created up front, so an absent section yields
 * defaults rather than null. AgentSettingsProvider.Initialise copies the interval, timeout,
 * threshold, template and key-size values into the first settings snapshot. Server heartbeats then
 * replace that snapshot, so most of these values only matter until the first heartbeat succeeds.
 */
namespace Syvanex.TeldaBex.Agent.Core.Configuration;

public sealed class AgentOptions
{
    /// <summary>
    /// Config section name; JsonConfigEnrolmentTokenScrubber searches the same TeldaBex/Server path,
    /// ignoring case, when it clears EnrolmentToken.
    /// </summary>
    public const string SectionName = "TeldaBex";

    public ServerOptions Server { get; set; } = new();
    public HeartbeatOptions Heartbeat { get; set; } = new();
    public StateOptions State { get; set; } = new();
    public EnrollmentOptions Enrollment { get; set; } = new();
    public RenewalOptions Renewal { get; set; } = new();
    public DeploymentOptions Deployment { get; set; } = new();
}

public sealed class ServerOptions
{
    public string BaseUrl { get; set; } = "https://localhost:5010/";
    /// <summary>
    /// The token scrubber sets this to an empty string in the config file after enrolment, so empty
    /// is the normal value on an enrolled device.
    /// </summary>
    public string EnrolmentToken { get; set; } = string.Empty;
    public string SiteId { get; set; } = string.Empty;

    /// <summary>
    /// Path for the client-certificate leaf PEM. Holds the leaf cert only,
    /// no private key, no intermediates.
    /// </summary>
    public string MtlsCertPath { get; set; } = "Syvanex/TeldaBex/Agent/mtls.cert.pem";

    /// <summary>
    /// Path for the DPAPI-wrapped private key paired with MtlsCertPath.
    /// </summary>
    public string MtlsKeyPath { get; set; } = "Syvanex/TeldaBex/Agent/mtls.key.dpapi";

    /// <summary>
    /// Path for the agent-identity CA anchor PEM (root, optionally with
    /// intermediates after the root).
    /// </summary>
    public string AgentIdentityCaCertPath { get; set; } = "Syvanex/TeldaBex/Agent/agent-identity-ca.pem";

    /// <summary>Port for the agent's local mTLS endpoint.</summary>
    public int AgentPort { get; set; } = 5011;

    /// <summary>Port for the agent's /v1/auth/session listener.</summary>
    public int AgentAuthPort { get; set; } = 5012;

    /// <summary>
    /// Only seeds the first snapshot; a server value replaces it and is raised to at least 5
    /// seconds.
    /// </summary>
    public int RequestTimeoutSeconds { get; set; } = 30;

    /// <summary>
    /// Expected DNS name of the server's TLS certificate. When
    /// empty, the agent uses <c>ServerOptions.BaseUrl</c>'s host (the
    /// normal case). Set it when the reachable address of the server
    /// doesn't match the cert CN/SAN exactly.
    /// </summary>
    public string ExpectedServerFqdn { get; set; } = string.Empty;
}

public sealed class HeartbeatOptions
{
    /// <summary>
    /// Copied unclamped into the first snapshot; server values below 30 seconds are raised to 30.
    /// </summary>
    public int IntervalSeconds { get; set; } = 300;
    /// <summary>
    /// Initial delays are not part of the settings snapshot, so heartbeats never change them;
    /// heartbeat and enrolment start after 5 s, renewal after 10 s and deployment after 15 s.
    /// </summary>
    public int InitialDelaySeconds { get; set; } = 5;
}

public sealed class StateOptions
{
    public string DeviceIdPath { get; set; } = "Syvanex/TeldaBex/Agent/device.json";
}

public sealed class EnrollmentOptions
{
    public bool Enabled { get; set; } = true;
    public int IntervalSeconds { get; set; } = 300;
    public int InitialDelaySeconds { get; set; } = 5;

    /// <summary>
    /// Back-off after a rejected enrolment, in seconds. A rejection is
    /// final for that request, so re-submitting straight away just gets
    /// the same answer; 1 hour by default gives an operator the chance to
    /// action the rejection.
    /// </summary>
    public int RejectedRetrySeconds { get; set; } = 3600;

    /// <summary>
    /// Obsolete - the enrolment template is server-assigned through the
    /// device's agent group. A value left in an existing agent-*.cfg is
    /// ignored; kept only so old configs still deserialise.
    /// </summary>
    [Obsolete("Template is server-assigned via agent groups; this local value is ignored.")]
    public Guid TemplateId { get; set; } = Guid.Empty;
    public string SubjectTemplate { get; set; } = "CN={fqdn}";
    /// <summary>
    /// Initialise hands this same list instance to the snapshot, so changing its contents
    /// afterwards also changes MachineSanTemplates.
    /// </summary>
    public List<string> SanTemplates { get; set; } = ["DNS:{fqdn}"];
    public int KeySize { get; set; } = 2048;
    public string KeyFilePath { get; set; } = "Syvanex/TeldaBex/Agent/enrolled.key.dpapi";
    public string CertFilePath { get; set; } = "Syvanex/TeldaBex/Agent/enrolled.cert.pem";
    public string StateFilePath { get; set; } = "Syvanex/TeldaBex/Agent/enrollment.json";
}

public sealed class RenewalOptions
{
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// Server-sent renewal intervals below 60 seconds are raised to 60.
    /// </summary>
    public int IntervalSeconds { get; set; } = 3600;
    public int InitialDelaySeconds { get; set; } = 10;
    /// <summary>
    /// Seeds both the machine and the user threshold in the first snapshot; the server can set them
    /// separately, and each is floored at 1 day.
    /// </summary>
    public int RenewalThresholdDays { get; set; } = 30;
    public bool ArchiveOldFiles { get; set; } = true;
}

public sealed class DeploymentOptions
{
    public bool Enabled { get; set; } = true;
    public int IntervalSeconds { get; set; } = 300;
    public int InitialDelaySeconds { get; set; } = 15;
    public string StateFilePath { get; set; } = "Syvanex/TeldaBex/Agent/deployment.json";
    public bool InstallPreviousCert { get; set; } = true;

    /// <summary>
    /// When true, the PFX produced after enrolment is flagged exportable,
    /// so the installed cert's private key can later be exported to PEM
    /// for a consumer that takes its key as a file. Off by default: the key
    /// then cannot be extracted from the machine store.
    /// </summary>
    public bool ExportableKey { get; set; }

    /// <summary>
    /// Local Windows accounts that must be able to read the issued certificate's
    /// private key; they are added to the key's DACL. Empty by default, so no
    /// account is granted anything unless configured.
    /// </summary>
    public List<string> KeyConsumerAccounts { get; set; } = [];
}
