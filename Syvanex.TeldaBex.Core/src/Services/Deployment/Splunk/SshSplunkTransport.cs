/*
 * Runs deployment scripts on a Linux Splunk host over one cached SSH session, and copies
 * certificate files into a staging directory. RunAsync and the mkdir step of StageFilesAsync share
 * the lazily opened SshClient. File uploads go through a separate SFTP connection built from the
 * same ConnectionInfo. DisposeAsync closes the shared session and clears it, so a later call would
 * open a new one.
 */
using System.Text;
using Renci.SshNet;

namespace Syvanex.TeldaBex.Core.Services.Deployment.Splunk;

/// <summary>
/// SSH/SFTP transport for Linux Splunk servers. Opens one SSH connection
/// lazily and reuses it across RunAsync calls; StageFilesAsync opens its
/// own short-lived SFTP channel.
/// Run/StageFiles are synchronous calls off-loaded to the ThreadPool.
/// </summary>
internal sealed class SshSplunkTransport : ISplunkTransport
{
    private readonly ConnectionInfo _connectionInfo;
    /// <summary>
    /// Null until the first Connected call, and null again after DisposeAsync.
    /// </summary>
    private SshClient? _ssh;

    public SshSplunkTransport(ConnectionInfo connectionInfo)
    {
        _connectionInfo = connectionInfo;
    }

    private SshClient Connected()
    {
        if (_ssh is null || !_ssh.IsConnected)
        {
            _ssh?.Dispose();
            _ssh = new SshClient(_connectionInfo);
            _ssh.Connect();
        }
        return _ssh;
    }

    public Task<string> RunAsync(string script, TimeSpan timeout, CancellationToken ct, bool elevate = true)
    {
        return Task.Run(() =>
        {
            // With elevate the script runs under sudo; the `bash -s` reads the
            // script from the heredoc delivered on stdin.
            string remote = elevate ? "sudo bash -s" : "bash -s";
            // The quoted delimiter keeps the remote shell from expanding $ or backticks in the
            // script body, so the script reaches bash unchanged.
            string wrapper = remote + " <<'__TELDABEX_SPLUNK_EOF__'\n" + script + "\n__TELDABEX_SPLUNK_EOF__";
            var cmd = Connected().CreateCommand(wrapper);
            cmd.CommandTimeout = timeout;
            string output = cmd.Execute();
            // A nonzero exit that still printed something to stdout is returned, not thrown; only
            // a failure with blank stdout goes to SplunkScriptFailure.
            if (cmd.ExitStatus != 0 && string.IsNullOrWhiteSpace(output))
                throw SplunkScriptFailure.Build("Script", cmd.ExitStatus, cmd.Error);
            return string.IsNullOrEmpty(cmd.Error) ? output : output + "\n" + cmd.Error;
        }, ct);
    }

    public Task StageFilesAsync(string stagingDir, IReadOnlyList<(string remotePath, string content)> files, CancellationToken ct)
    {
        return Task.Run(() =>
        {
            // Plain mkdir over the existing SSH session rather than an SFTP operation.
            var mkdir = Connected().CreateCommand($"mkdir -p {ShellQuote(stagingDir)} && chmod 700 {ShellQuote(stagingDir)}");
            mkdir.CommandTimeout = TimeSpan.FromSeconds(30);
            mkdir.Execute();

            using var sftp = new SftpClient(_connectionInfo);
            sftp.Connect();
            try
            {
                foreach (var (remotePath, content) in files)
                {
                    // Encoding.UTF8.GetBytes writes no byte-order mark, so the uploaded file holds
                    // exactly the PEM text.
                    using var ms = new MemoryStream(Encoding.UTF8.GetBytes(content));
                    sftp.UploadFile(ms, remotePath, canOverride: true);
                    sftp.ChangePermissions(remotePath, 600);
                }
            }
            finally { sftp.Disconnect(); }
        }, ct);
    }

    /// <summary>
    /// Wraps the text in single quotes and turns each embedded quote into '\'' so that a'b becomes
    /// 'a'\''b'; null is quoted as ''.
    /// </summary>
    private static string ShellQuote(string? s) => "'" + (s ?? "").Replace("'", "'\\''") + "'";

    public ValueTask DisposeAsync()
    {
        if (_ssh is not null)
        {
            if (_ssh.IsConnected) _ssh.Disconnect();
            _ssh.Dispose();
            _ssh = null;
        }
        return ValueTask.CompletedTask;
    }
}
