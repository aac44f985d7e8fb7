/*
 * Runs an operator's PowerShell over SSH's Linux counterpart: it parses the target's JSON config
 * and unprotects the stored password or private key into an SSH.NET ConnectionInfo. It then
 * uploads the full-chain certificate, the key and an optional chain file over SFTP with the
 * configured mode, and opens SSH sessions with the same ConnectionInfo to set the configured owner
 * and to run the reload command. Each stage catches its own exceptions and turns them into a
 * failed ExecutorResult.
 */
using System.Text;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Logging;
using Renci.SshNet;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Services.Deployment.Executors;

/// <summary>
/// Deploys a certificate to a target Linux host over SSH.
/// Decrypts the stored credential, uploads the certificate, key and optional chain
/// files over SFTP, then runs the configured reload command.
/// </summary>
internal sealed class LinuxFileExecutor : IDeploymentExecutor
{
    private readonly IDataProtector                         _protector;
    private readonly ILogger<LinuxFileExecutor>             _logger;

    /// <summary>Creates a new Linux SSH deployment executor.</summary>
    public LinuxFileExecutor(IDataProtectionProvider dp, ILogger<LinuxFileExecutor> logger)
    {
        // All executors use this same purpose string. A protector with any other purpose cannot
        // unprotect the stored credentials, so changing it would make every saved password and key
        // undecryptable.
        _protector = dp.CreateProtector("Syvanex.TeldaBex.Deployment.Credentials");
        _logger    = logger;
    }

    /// <inheritdoc />
    public DeploymentTargetType TargetType => DeploymentTargetType.LinuxFile;

    /// <inheritdoc />
    public async Task<ExecutorResult> ExecuteAsync(
        DeploymentTarget target, CertMaterial material, CancellationToken ct = default)
    {
        LinuxFileDeploymentConfig cfg;
        try
        {
            // A malformed config fails the deployment before any network connection is attempted.
            cfg = DeploymentConfigSerializer.Deserialize<LinuxFileDeploymentConfig>(target.ConfigJson);
        }
        catch (Exception ex) { return Fail($"Invalid config JSON: {ex.Message}"); }

        // Build SSH connection info with the resolved credential
        ConnectionInfo connectionInfo;
        try
        {
            // Throws when the credential field for the chosen type is blank or cannot be
            // unprotected; both cases are reported as a connection-build failure.
            connectionInfo = BuildConnectionInfo(cfg);
        }
        catch (Exception ex) { return Fail($"Failed to build SSH connection: {ex.Message}"); }

        try
        {
            // The SSH.NET calls below are synchronous, so they run on a thread-pool thread. The
            // token only prevents the work if it is already cancelled before the delegate starts;
            // it does not interrupt a transfer.
            await Task.Run(() =>
            {
                using var sftp = new SftpClient(connectionInfo);
                sftp.Connect();

                // Upload cert PEM (full chain for PEM deployments)
                WriteRemoteFile(sftp, cfg.CertPath,  material.FullChainPem, cfg.FileMode);
                // The certificate path receives FullChainPem rather than the bare leaf, so a
                // service reading only that file still presents the intermediates. Existing files
                // at either path are overwritten.
                WriteRemoteFile(sftp, cfg.KeyPath,   material.KeyPem,       cfg.FileMode);

                // A blank or whitespace-only ChainPath skips the separate chain file.
                if (!string.IsNullOrWhiteSpace(cfg.ChainPath))
                    WriteRemoteFile(sftp, cfg.ChainPath, material.ChainPem, cfg.FileMode);

                // All files are complete before the reload runs. A failing reload is still
                // reported as a failed deployment, although the new files are already on the host.
                sftp.Disconnect();

                // SFTP sets only numeric owners, so the configured owner (user or user:group) is
                // applied with chown over SSH.
                if (!string.IsNullOrWhiteSpace(cfg.FileOwner))
                {
                    using var ssh = new SshClient(connectionInfo);
                    ssh.Connect();
                    var paths = new[] { cfg.CertPath, cfg.KeyPath, cfg.ChainPath }.Where(p => !string.IsNullOrWhiteSpace(p));
                    var chown = ssh.RunCommand($"chown -- '{cfg.FileOwner}' '{string.Join("' '", paths)}'");
                    ssh.Disconnect();
                    if (chown.ExitStatus != 0)
                        throw new InvalidOperationException($"chown {cfg.FileOwner} exited with code {chown.ExitStatus}: {chown.Error}");
                }

                // Run reload command
                if (!string.IsNullOrWhiteSpace(cfg.ReloadCommand))
                {
                    using var ssh = new SshClient(connectionInfo);
                    ssh.Connect();
                    // A non-zero exit status becomes an exception, so it reaches the catch below
                    // with the command's stderr in the message.
                    var result = ssh.RunCommand(cfg.ReloadCommand);
                    ssh.Disconnect();

                    if (result.ExitStatus != 0)
                        throw new InvalidOperationException(
                            $"Reload command '{cfg.ReloadCommand}' exited with code {result.ExitStatus}: {result.Error}");
                }
            }, ct);

            var msg = $"Files written to {cfg.Host}:{cfg.CertPath}";
            if (!string.IsNullOrWhiteSpace(cfg.ReloadCommand)) msg += $"; ran '{cfg.ReloadCommand}'";
            _logger.LogInformation("LinuxFile deployment to {Host} succeeded", cfg.Host);
            return new ExecutorResult(true, null, msg);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "LinuxFile deployment to {Host} failed", cfg.Host);
            return Fail($"LinuxFile deployment failed: {ex.Message}");
        }
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private void WriteRemoteFile(SftpClient sftp, string remotePath, string content, string mode)
    {
        // The PEM text is uploaded as UTF-8 bytes from memory, so nothing is staged on local disk.
        using var ms   = new MemoryStream(Encoding.UTF8.GetBytes(content));
        sftp.UploadFile(ms, remotePath, canOverride: true);
        // The mode is octal digits as chmod takes them (e.g. "600").
        if (!string.IsNullOrWhiteSpace(mode))
            sftp.ChangePermissions(remotePath, short.Parse(mode));
    }

    private ConnectionInfo BuildConnectionInfo(LinuxFileDeploymentConfig cfg)
    {
        AuthenticationMethod authMethod;

        // Any credential type other than PrivateKey takes the password branch.
        if (cfg.CredentialType == SshCredentialType.PrivateKey)
        {
            if (string.IsNullOrWhiteSpace(cfg.EncryptedPrivateKey))
                throw new InvalidOperationException("EncryptedPrivateKey is required for PrivateKey credential type.");

            var privateKeyPem = _protector.Unprotect(cfg.EncryptedPrivateKey);
            using var keyStream = new MemoryStream(Encoding.UTF8.GetBytes(privateKeyPem));
            var keyFile = new PrivateKeyFile(keyStream);
            authMethod  = new PrivateKeyAuthenticationMethod(cfg.Username, keyFile);
        }
        else
        {
            if (string.IsNullOrWhiteSpace(cfg.EncryptedPassword))
                throw new InvalidOperationException("EncryptedPassword is required for Password credential type.");

            var password = _protector.Unprotect(cfg.EncryptedPassword);
            authMethod   = new PasswordAuthenticationMethod(cfg.Username, password);
        }

        return new ConnectionInfo(cfg.Host, cfg.SshPort, cfg.Username, authMethod);
    }

    private static ExecutorResult Fail(string msg) => new(false, msg);
}
