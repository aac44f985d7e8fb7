using System.Text;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Logging;
using Renci.SshNet;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Services.Deployment.Executors;

/// <summary>
/// SSH-based deployment. Connects to a host running bash via key or password,
/// feeds a Bash script to bash's stdin through a heredoc, and captures the
/// exit code + output.
///
/// Certificate material is exposed as environment variables before the
/// script runs (e.g. TELDABEX_CERT_PEM, TELDABEX_KEY_PEM, TELDABEX_FULLCHAIN_PEM).
///
/// All exceptions are caught and returned as a failure ExecutorResult — this keeps
/// one bad target from blowing up the whole orchestrator.
/// </summary>
internal sealed class SshCommandExecutor : IDeploymentExecutor
{
    private readonly IDataProtector _protector;
    private readonly ILogger<SshCommandExecutor> _logger;

    public DeploymentTargetType TargetType => DeploymentTargetType.SshCommand;

    public SshCommandExecutor(IDataProtectionProvider dp, ILogger<SshCommandExecutor> logger)
    {
        _protector = dp.CreateProtector("Syvanex.TeldaBex.Deployment.Credentials");
        _logger    = logger;
    }

    public async Task<ExecutorResult> ExecuteAsync(
        DeploymentTarget target,
        CertMaterial material,
        CancellationToken ct = default)
    {
        // ── Deserialize config ────────────────────────────────────────────────
        SshCommandDeploymentConfig cfg;
        try   { cfg = DeploymentConfigSerializer.Deserialize<SshCommandDeploymentConfig>(target.ConfigJson); }
        catch (Exception ex) { return Fail($"Invalid config JSON: {ex.Message}"); }

        // ── Build ConnectionInfo ──────────────────────────────────────────────
        ConnectionInfo connectionInfo;
        try   { connectionInfo = BuildConnectionInfo(cfg); }
        catch (Exception ex) { return Fail($"Failed to build SSH connection: {ex.Message}"); }

        // ── Execute over SSH (SSH.NET is synchronous — wrap in Task.Run) ──────
        try
        {
            var (exitCode, stdout, stderr) = await Task.Run(() =>
            {
                using var client = new SshClient(connectionInfo);
                client.Connect();

                // Build env var exports as a prefix to the script body.
                // Every value is single-quoted with the embedded-quote idiom
                // 'value'\''suffix so shell metacharacters such as $, `, \ stay literal.
                var envBlock = BuildEnvBlock(material);

                // Pipe script via heredoc: -s tells bash to read from stdin
                var body = envBlock + "\n" + cfg.Script;
                // Single-quoted heredoc tag — the remote shell performs no expansion
                // on the body before handing it to bash.
                var wrappedScript = "bash -s <<'__TELDABEX_EOF__'\n" + body + "\n__TELDABEX_EOF__";

                var sshCommand = client.CreateCommand(wrappedScript);
                sshCommand.CommandTimeout = TimeSpan.FromSeconds(cfg.TimeoutSeconds);
                var out_ = sshCommand.Execute();

                client.Disconnect();
                return (sshCommand.ExitStatus, out_, sshCommand.Error);
            }, ct);

            if (exitCode != 0)
            {
                // Prefer stderr; fall back to the exit code when it is empty.
                var detail = !string.IsNullOrWhiteSpace(stderr) ? stderr.Trim() : $"Exit code {exitCode}";
                _logger.LogWarning("SshCommand deployment to {Host} exited {Code}: {Err}",
                    cfg.Host, exitCode, detail);
                return Fail($"Script exited with code {exitCode}: {detail}");
            }

            _logger.LogInformation("SshCommand deployment to {Host} succeeded", cfg.Host);
            return new ExecutorResult(true, null, $"Script ran on {cfg.Host}; exit 0");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "SshCommand deployment to {Host} failed", cfg.Host);
            return Fail($"SSH command failed: {ex.Message}");
        }
    }

    // ── Helpers ────────────────────────────────────────────────────────────────

    private static string BuildEnvBlock(CertMaterial m)
    {
        string Escape(string s) => s.Replace("'", "'\\''");

        return
            $"export TELDABEX_CERT_PEM='{Escape(m.CertPem)}'\n" +
            $"export TELDABEX_CHAIN_PEM='{Escape(m.ChainPem)}'\n" +
            $"export TELDABEX_FULLCHAIN_PEM='{Escape(m.FullChainPem)}'\n" +
            $"export TELDABEX_KEY_PEM='{Escape(m.KeyPem)}'\n" +
            $"export TELDABEX_THUMBPRINT='{Escape(m.Thumbprint)}'\n" +
            $"export TELDABEX_COMMON_NAME='{Escape(m.CommonName)}'\n" +
            $"export TELDABEX_NOT_AFTER='{m.NotAfter:O}'";
    }

    private ConnectionInfo BuildConnectionInfo(SshCommandDeploymentConfig cfg)
    {
        AuthenticationMethod authMethod;

        if (cfg.CredentialType == SshCredentialType.PrivateKey)
        {
            if (string.IsNullOrWhiteSpace(cfg.EncryptedPrivateKey))
                throw new InvalidOperationException("EncryptedPrivateKey is required.");

            var pem = _protector.Unprotect(cfg.EncryptedPrivateKey);
            using var ms = new MemoryStream(Encoding.UTF8.GetBytes(pem));
            authMethod = new PrivateKeyAuthenticationMethod(cfg.Username,
                new Renci.SshNet.PrivateKeyFile(ms));
        }
        else
        {
            if (string.IsNullOrWhiteSpace(cfg.EncryptedPassword))
                throw new InvalidOperationException("EncryptedPassword is required.");

            var pw = _protector.Unprotect(cfg.EncryptedPassword);
            authMethod = new PasswordAuthenticationMethod(cfg.Username, pw);
        }

        return new ConnectionInfo(cfg.Host, cfg.SshPort, cfg.Username, authMethod);
    }

    private static ExecutorResult Fail(string msg) => new(false, msg, null);
}
