/*
 * One interactive SSH shell on a FortiOS device. Connect opens a vt100 shell and reads the login
 * banner up to the first prompt; Send writes one command and returns everything up to the next
 * prompt, with the private key PEM redacted. SendAll sends a command list and stops at the first
 * reply that carries a FortiOS error marker. The same prompt grammar, markers and redaction serve
 * every Fortinet executor, discovery service and connection test.
 */
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.DataProtection;
using Renci.SshNet;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Services.Deployment.Fortinet;

/// <summary>
/// The command that failed (in its logged form), the marker that matched and the redacted output.
/// </summary>
public sealed record FortiOsCliFailure(string SafeCommand, string Marker, string Output);

public sealed class FortiOsCliSession : IDisposable
{
    /// <summary>FortiOS prompts end in <c>#</c>, <c>$</c> or <c>&gt;</c>, e.g. "FGT # " or "FGT (global) $ ".</summary>
    public static readonly Regex CommandPrompt = new(@"[#$>]\s?$", RegexOptions.Compiled);

    /// <summary>Text FortiOS prints when it rejects a command. Matched case-insensitively.</summary>
    public static readonly string[] ErrorMarkers =
    [
        "Command fail",
        "command parse error",
        "value parse error",
        "Unknown action",
        "entry not found",
        "Duplicate",
        "Permission denied",
    ];

    private static readonly Regex PrivateKeyBlock = new(
        @"-----BEGIN [A-Z ]*PRIVATE KEY-----.*?-----END [A-Z ]*PRIVATE KEY-----",
        RegexOptions.Singleline | RegexOptions.Compiled);

    private readonly SshClient _ssh;
    private readonly ShellStream _shell;
    private readonly TimeSpan _timeout;

    /// <summary>The private key sent in this session; every reply has it redacted.</summary>
    public string? KeyPem { get; set; }

    private FortiOsCliSession(SshClient ssh, ShellStream shell, TimeSpan timeout)
    {
        _ssh = ssh;
        _shell = shell;
        _timeout = timeout;
    }

    /// <summary>
    /// Connects and reads the banner. The timeout is clamped to 10–600 seconds and bounds every
    /// prompt wait in the session.
    /// </summary>
    public static FortiOsCliSession Connect(ConnectionInfo connectionInfo, int timeoutSeconds)
    {
        var timeout = TimeSpan.FromSeconds(Math.Clamp(timeoutSeconds, 10, 600));
        var ssh = new SshClient(connectionInfo);
        try
        {
            ssh.Connect();
            var shell = ssh.CreateShellStream("vt100", 200, 1000, 800, 600, 8192);
            var session = new FortiOsCliSession(ssh, shell, timeout);
            session.Expect();
            return session;
        }
        catch
        {
            ssh.Dispose();
            throw;
        }
    }

    /// <summary>Sends one command and returns its redacted reply (empty when no prompt came back in time).</summary>
    public string Send(string command)
    {
        _shell.WriteLine(command);
        return Redact(Expect(), KeyPem ?? string.Empty);
    }

    /// <summary>
    /// Sends each command in order and returns the first failure, or null when every reply came
    /// back clean. Commands after a failure are not sent; the caller unwinds the CLI mode.
    /// </summary>
    public FortiOsCliFailure? SendAll(IEnumerable<(string Command, string Logged)> commands)
    {
        foreach (var (command, logged) in commands)
        {
            var output = Send(command);
            var marker = FindMarker(output);
            if (marker is not null)
                return new FortiOsCliFailure(logged, marker, output);
        }
        return null;
    }

    /// <summary>Removes the key PEM, and any private key block, from a transcript.</summary>
    public static string Redact(string transcript, string keyPem)
    {
        if (!string.IsNullOrWhiteSpace(keyPem))
            transcript = transcript.Replace(keyPem.Trim(), "<redacted>");
        return PrivateKeyBlock.Replace(transcript, "<redacted>");
    }

    /// <summary>Trims and caps a transcript at 800 characters plus an ellipsis.</summary>
    public static string TrimForMessage(string s)
    {
        s = s.Trim();
        return s.Length > 800 ? s[..800] + "…" : s;
    }

    /// <summary>
    /// Any credential type other than PrivateKey signs in with the password. Both secrets are
    /// stored protected and are unprotected here.
    /// </summary>
    public static ConnectionInfo BuildConnectionInfo(
        string host, int port, string username, SshCredentialType credentialType,
        string? encryptedPassword, string? encryptedPrivateKey, IDataProtector protector)
    {
        AuthenticationMethod auth;
        if (credentialType == SshCredentialType.PrivateKey)
        {
            if (string.IsNullOrWhiteSpace(encryptedPrivateKey))
                throw new InvalidOperationException("EncryptedPrivateKey is required for PrivateKey credential type.");
            var pemKey = protector.Unprotect(encryptedPrivateKey);
            using var keyStream = new MemoryStream(Encoding.UTF8.GetBytes(pemKey));
            auth = new PrivateKeyAuthenticationMethod(username, new PrivateKeyFile(keyStream));
        }
        else
        {
            if (string.IsNullOrWhiteSpace(encryptedPassword))
                throw new InvalidOperationException("EncryptedPassword is required for Password credential type.");
            auth = new PasswordAuthenticationMethod(username, protector.Unprotect(encryptedPassword));
        }
        return new ConnectionInfo(host, port, username, auth);
    }

    private static string? FindMarker(string output) =>
        ErrorMarkers.FirstOrDefault(m => output.Contains(m, StringComparison.OrdinalIgnoreCase));

    private string Expect() => _shell.Expect(CommandPrompt, _timeout, -1) ?? string.Empty;

    public void Dispose()
    {
        try
        {
            if (_ssh.IsConnected)
            {
                _shell.WriteLine("exit");
                _ssh.Disconnect();
            }
        }
        catch
        {
            // The session is going away either way.
        }
        _shell.Dispose();
        _ssh.Dispose();
    }
}
