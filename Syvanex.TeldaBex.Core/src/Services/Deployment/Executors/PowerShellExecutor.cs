/*
 * Runs an operator-supplied script on a Windows host over WinRM with the renewed certificate
 * exposed as PowerShell variables. It parses the JSON config, unprotects the WinRM password, and
 * prepends a generated variable block to the script. The combined text goes to WinRmHelper with
 * the configured port, certificate-check setting and timeout; on success any trimmed output is
 * appended to the summary.
 */
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Logging;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Services.Deployment.Executors;

/// <summary>
/// Executes an arbitrary PowerShell script on a remote Windows host via WinRM.
/// The cert material is injected as variables at the top of the script as
/// single-quoted literals with embedded single quotes doubled for PowerShell escaping:
///   $CertPem, $ChainPem, $FullChainPem, $KeyPem, $PfxBase64,
///   $Thumbprint, $CommonName, $NotAfter
///
/// Operator scripts can use these variables directly without worrying about quoting.
/// </summary>
internal sealed class PowerShellExecutor : IDeploymentExecutor
{
    private readonly IDataProtector                         _protector;
    private readonly ILogger<PowerShellExecutor>            _logger;

    /// <summary>Creates a new PowerShell deployment executor.</summary>
    public PowerShellExecutor(IDataProtectionProvider dp, ILogger<PowerShellExecutor> logger)
    {
        // Same purpose string as the other executors, so credentials stored for any target type
        // unprotect here.
        _protector = dp.CreateProtector("Syvanex.TeldaBex.Deployment.Credentials");
        _logger    = logger;
    }

    /// <inheritdoc />
    public DeploymentTargetType TargetType => DeploymentTargetType.PowerShell;

    /// <inheritdoc />
    public async Task<ExecutorResult> ExecuteAsync(
        DeploymentTarget target, CertMaterial material, CancellationToken ct = default)
    {
        PowerShellDeploymentConfig cfg;
        try
        {
            cfg = DeploymentConfigSerializer.Deserialize<PowerShellDeploymentConfig>(target.ConfigJson);
        }
        catch (Exception ex) { return Fail($"Invalid config JSON: {ex.Message}"); }

        // Decrypt WinRM password
        string password;
        // An unprotect error is reported before any connection is attempted.
        try   { password = _protector.Unprotect(cfg.EncryptedPassword); }
        catch (Exception ex) { return Fail($"Failed to decrypt WinRM password: {ex.Message}"); }

        // Base64 output contains no single quote, so it is embedded in the variable block without
        // escaping.
        var pfxB64    = Convert.ToBase64String(material.PfxBytes);
        var varBlock  = BuildVarBlock(material, pfxB64);
        // The variable block comes first so the operator script can reference, for example,
        // $Thumbprint on its first line.
        var fullScript = varBlock + "\n" + cfg.Script;

        try
        {
            var output = await WinRmHelper.InvokeAsync(
                cfg.Host, cfg.WinRmPort, cfg.IgnoreCertErrors,
                cfg.Username, password, fullScript,
                TimeSpan.FromSeconds(cfg.TimeoutSeconds), ct);

            _logger.LogInformation("PowerShell deployment to {Host} succeeded", cfg.Host);
            // Output of only whitespace trims to empty, which gives the plain "Script ran on host"
            // summary.
            var trimmed = output.Trim();
            return new ExecutorResult(true, null,
                string.IsNullOrEmpty(trimmed) ? $"Script ran on {cfg.Host}" : $"Script ran on {cfg.Host}: {trimmed}");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "PowerShell deployment to {Host} failed", cfg.Host);
            return Fail($"PowerShell deployment failed: {ex.Message}");
        }
    }

    /// <summary>Builds the PowerShell variable declaration block injected before the operator script.</summary>
    private static string BuildVarBlock(CertMaterial m, string pfxB64)
    {
        // Doubling single quotes is the only escape a PowerShell single-quoted literal needs:
        // O'Brien becomes 'O''Brien', which reads back as O'Brien. Multi-line PEM text stays valid
        // inside such a literal.
        static string Ps(string s) => s.Replace("'", "''");  // single-quote escape

        // NotAfter uses the round-trip "O" format, which [datetime]::Parse accepts.
        return
            $"$CertPem      = '{Ps(m.CertPem)}'\n" +
            $"$ChainPem     = '{Ps(m.ChainPem)}'\n" +
            $"$FullChainPem = '{Ps(m.FullChainPem)}'\n" +
            $"$KeyPem       = '{Ps(m.KeyPem)}'\n" +
            $"$PfxBase64    = '{pfxB64}'\n" +
            $"$Thumbprint   = '{m.Thumbprint}'\n" +
            $"$CommonName   = '{Ps(m.CommonName)}'\n" +
            $"$NotAfter     = [datetime]::Parse('{m.NotAfter:O}')";
    }

    private static ExecutorResult Fail(string msg) => new(false, msg);
}
