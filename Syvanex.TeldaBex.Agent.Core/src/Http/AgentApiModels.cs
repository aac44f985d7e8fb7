/*
 * Plain data shapes that the agent and its server exchange over HTTP. They cover a bootstrap
 * request with a CSR and host facts, a bootstrap result with the issued certificate and identity
 * CA material, a device registration and a heartbeat reply. The heartbeat reply can carry a
 * command, a rekey flag, revoked thumbprints and pushed settings that nest a Mac profile.
 */
namespace Syvanex.TeldaBex.Agent.Core.Http;

public sealed class BootstrapRequest
{
	public required string CsrPem { get; init; }
	public required string Fqdn { get; init; }
	public string? HardwareUuid { get; init; }
	public string? Platform { get; init; }
	public string? OsVersion { get; init; }
	public bool? IsServerOs { get; init; }
	public string? Domain { get; init; }
}

/// <summary>
/// Every field after Outcome is nullable, so check each one before use; the two CA PEM values may
/// be left out and then stay null.
/// </summary>
public sealed record BootstrapResult(
	BootstrapOutcome Outcome,
	Guid? DeviceId,
	string? CertificatePem,
	string? ChainPem,
	string? SerialNumber,
	string? Thumbprint,
	DateTime? NotBefore,
	DateTime? NotAfter,
	string? AgentIdentityCaPem = null,
	string? AgentIdentityCaBundlePem = null);

public sealed record DeviceRegistration(
	string Fqdn,
	string Platform,
	string? OsVersion,
	string? HardwareUuid,
	string? Domain,
	bool? IsServerOs = null);

/// <summary>
/// PendingCommand falls back to the text None, not null, when no value is given.
/// </summary>
public sealed record HeartbeatResponse(
	HeartbeatStatus Status,
	string PendingCommand = "None",
	AgentSettingsPayload? AgentSettings = null,
	bool MtlsRekeyRequested = false,
	string? AgentIdentityCaBundlePem = null,
	IReadOnlyList<string>? RevokedCertificateThumbprints = null)
{
	/// <summary>
	/// Redeclaring the positional member swaps a null list for an empty one, so new
	/// HeartbeatResponse(status).RevokedCertificateThumbprints has Count 0 and can be enumerated
	/// without a null check.
	/// </summary>
	public IReadOnlyList<string> RevokedCertificateThumbprints { get; init; } =
		RevokedCertificateThumbprints ?? [];
}

public sealed class AgentSettingsPayload
{
	/// <summary>
	/// When System.Text.Json leaves these integers unset, they read as 0, which cannot be told
	/// apart from an explicit zero.
	/// </summary>
	public int HeartbeatIntervalSeconds { get; init; }
	public int EnrollmentPollIntervalSeconds { get; init; }
	public int RenewalCheckIntervalSeconds { get; init; }
	public int RequestTimeoutSeconds { get; init; }
	public int RejectedRetrySeconds { get; init; }

	// Machine identity profile
	public string? MachineSubjectTemplate { get; init; }
	/// <summary>
	/// A null list means no SAN templates were set, which is not the same as an empty list.
	/// </summary>
	public List<string>? MachineSanTemplates { get; init; }
	public int MachineKeySize { get; init; }
	public int MachineRenewalThresholdDays { get; init; }
	public Guid? MachineTemplateId { get; init; }

	// User identity profile
	public string? UserSubjectTemplate { get; init; }
	public List<string>? UserSanTemplates { get; init; }
	public int UserKeySize { get; init; }
	public int UserRenewalThresholdDays { get; init; }
	public Guid? UserTemplateId { get; init; }

	public bool EnableWinRmHttps { get; init; }

	// Active Directory publishing settings for identity certificates
	public bool MachineTemplateAdLinked { get; init; }
	public bool UserTemplateAdLinked { get; init; }

	// Device identity assurance requested by the server.
	public string? DeviceIdentityAssurance { get; init; }

	// Apple MDM VPN/Wi-Fi profile the server expects this device to
	// receive.
	public MacProfileAnnouncement? MacProfile { get; init; }
}

/// <summary>
/// Payload describing the configured MDM profile a managed Mac is expected
/// to have installed. <c>Ssid</c> is null/empty for ethernet-only profiles.
/// </summary>
public sealed record MacProfileAnnouncement(string Identifier, string Uuid, string? Ssid = null);
