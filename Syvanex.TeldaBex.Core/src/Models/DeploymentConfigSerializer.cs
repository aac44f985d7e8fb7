/*
 * Converts typed deployment-target settings to and from compact JSON text, and picks the concrete
 * record type from a target kind when loading. All three methods share one options instance, so
 * the key naming, null handling and enum format used on write are exactly what reads expect.
 * DeserializeForType maps each kind to one record type, with the three remote-desktop web, gateway
 * and broker kinds sharing RdsDeploymentConfig. It throws ArgumentOutOfRangeException for any
 * other kind.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Syvanex.TeldaBex.Core.Models;

/// <summary>
/// Serializes and deserializes deployment target configuration records for storage in the
/// <c>Configuration</c> column of <c>DeploymentTargets</c>.
/// Uses camelCase keys and omits null values to minimise storage size.
/// </summary>
public static class DeploymentConfigSerializer
{
    /// <summary>
    /// Keys are written in camelCase and matched case-sensitively on read, and enums are stored by
    /// member name, so renaming a property or enum member stops earlier stored JSON from binding.
    /// Nulls are omitted on write, and a missing key leaves the property at its initializer; for
    /// example, an absent sshPort reads back as 22.
    /// </summary>
    private static readonly JsonSerializerOptions _opts = new()
    {
        PropertyNamingPolicy           = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition         = JsonIgnoreCondition.WhenWritingNull,
        Converters                     = { new JsonStringEnumConverter() },
    };

    public static string Serialize<T>(T config) where T : class =>
        JsonSerializer.Serialize(config, _opts);

    /// <summary>
    /// Only the JSON literal null gives a null result and so this exception. Malformed text, or a
    /// missing required key such as host, throws JsonException instead.
    /// </summary>
    public static T Deserialize<T>(string json) where T : class =>
        JsonSerializer.Deserialize<T>(json, _opts)
        ?? throw new InvalidOperationException($"Failed to deserialize {typeof(T).Name} config.");

    /// <summary>
    /// Deserializes the JSON blob to the typed record corresponding to <paramref name="type"/>.
    /// Returns a boxed record whose concrete type matches what the agent handler expects.
    /// </summary>
    public static object DeserializeForType(DeploymentTargetType type, string json) => type switch
    {
        DeploymentTargetType.Iis                     => Deserialize<IisDeploymentConfig>(json),
        DeploymentTargetType.WindowsCertStore        => Deserialize<WindowsCertStoreDeploymentConfig>(json),
        DeploymentTargetType.Adfs                    => Deserialize<AdfsDeploymentConfig>(json),
        DeploymentTargetType.AdfsWebProxy            => Deserialize<AdfsWebProxyDeploymentConfig>(json),
        DeploymentTargetType.RdWebAccess             => Deserialize<RdsDeploymentConfig>(json),
        DeploymentTargetType.RdGateway               => Deserialize<RdsDeploymentConfig>(json),
        DeploymentTargetType.RdConnectionBroker      => Deserialize<RdsDeploymentConfig>(json),
        DeploymentTargetType.LinuxFile               => Deserialize<LinuxFileDeploymentConfig>(json),
        DeploymentTargetType.SshCommand              => Deserialize<SshCommandDeploymentConfig>(json),
        DeploymentTargetType.PowerShell              => Deserialize<PowerShellDeploymentConfig>(json),
        DeploymentTargetType.Webhook                 => Deserialize<WebhookDeploymentConfig>(json),
        DeploymentTargetType.Fortinet                => Deserialize<FortinetDeploymentConfig>(json),
        DeploymentTargetType.KempLoadMaster          => Deserialize<KempLoadMasterDeploymentConfig>(json),
        DeploymentTargetType.SyvanexAutologonManager=> Deserialize<SyvanexAutologonManagerDeploymentConfig>(json),
        DeploymentTargetType.SqlServer               => Deserialize<SqlServerDeploymentConfig>(json),
        DeploymentTargetType.RdSessionHost           => Deserialize<RdSessionHostDeploymentConfig>(json),
        DeploymentTargetType.FortiGateFirewall       => Deserialize<FortiGateFirewallDeploymentConfig>(json),
        DeploymentTargetType.FortiAdc                => Deserialize<FortiAdcDeploymentConfig>(json),
        DeploymentTargetType.SplunkServer            => Deserialize<SplunkServerDeploymentConfig>(json),
        _                                            => throw new ArgumentOutOfRangeException(nameof(type)),
    };
}
