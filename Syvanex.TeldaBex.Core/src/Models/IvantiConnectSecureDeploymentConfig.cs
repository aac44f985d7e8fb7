/*
 * Holds connection and binding settings for one SSL VPN gateway. Certificate targets are three
 * interface flags plus VirtualPorts. MigrateLegacyPortNames folds the older Ports list and single
 * InternalPort string into those flags, returning a new record.
 */
namespace Syvanex.TeldaBex.Core.Models;

public sealed record IvantiConnectSecureDeploymentConfig
{
    public required string Host { get; init; }

    public int Port { get; init; } = 443;

    public required string Username { get; init; }

    public required string EncryptedPassword { get; init; }

    /// <summary>Administrative realm.</summary>
    public string? Realm { get; init; }

    /// <summary>Assigns the imported certificate to the internal interface port.</summary>
    public bool BindInternalInterface { get; init; }

    /// <summary>Assigns the imported certificate to the external interface port.</summary>
    public bool BindExternalInterface { get; init; } = true;

    /// <summary>Assigns the imported certificate to the dedicated management port.</summary>
    public bool BindManagementInterface { get; init; }

    public List<string> VirtualPorts { get; init; } = new();

    /// <summary>
    /// Port names to assign the certificate to — normally <c>internalport</c>,
    /// <c>externalport</c> or <c>managementport</c>.
    /// </summary>
    public List<string>? Ports { get; init; }

    /// <summary>
    /// Legacy single-port assignment. See <see cref="MigrateLegacyPortNames" />.
    /// </summary>
    public string? InternalPort { get; init; }

    public string? VerifyHost { get; init; }

    public bool SkipTlsVerification { get; init; }

    public int TimeoutSeconds { get; init; } = 60;

    /// <summary>
    /// True when any interface flag is set or VirtualPorts has a non-blank entry; with defaults it
    /// is true because BindExternalInterface starts true.
    /// </summary>
    public bool HasAnyBindTarget
        => BindInternalInterface || BindExternalInterface || BindManagementInterface ||
           VirtualPorts.Any(v => !string.IsNullOrWhiteSpace(v));

    /// <summary>Normalises legacy port names: <c>Internal Port</c>, <c>InternalPort</c> and so on.</summary>
    public IvantiConnectSecureDeploymentConfig MigrateLegacyPortNames()
    {
        // Gathers both legacy sources into one list; a null or empty Ports and a blank
        // InternalPort add nothing.
        var legacy = new List<string>();
        if (Ports is { Count: > 0 })
        {
            legacy.AddRange(Ports);
        }

        if (!string.IsNullOrWhiteSpace(InternalPort))
        {
            legacy.Add(InternalPort);
        }

        // With no legacy names the same instance comes back unchanged.
        if (legacy.Count == 0)
        {
            return this;
        }

        // Spaces are stripped before a case-insensitive substring match, so "Internal Port" and
        // "INTERNALPORT" both match "internalport"; null entries never match.
        bool Mentions(string what) =>
            legacy.Any(p => p?.Replace(" ", "").Contains(what, StringComparison.OrdinalIgnoreCase) == true);

        // Flags are only turned on, never cleared: each becomes true if it already was or any
        // legacy name mentions it.
        return this with
        {
            BindInternalInterface = BindInternalInterface || Mentions("internalport"),
            BindExternalInterface = BindExternalInterface || Mentions("externalport"),
            BindManagementInterface = BindManagementInterface || Mentions("managementport")
        };
    }
}
