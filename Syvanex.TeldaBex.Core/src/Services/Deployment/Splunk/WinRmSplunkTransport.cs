/*
 * Sends PowerShell to a Windows Splunk host through WinRmHelper.InvokeAsync, using the stored
 * host, port and credentials. Staging builds one script that creates the directory, replaces its
 * ACL, writes each file and prints a marker as its last line. StageFilesAsync treats a missing
 * marker as failure. No connection state is held, so DisposeAsync has nothing to release.
 */
using System.Text;

namespace Syvanex.TeldaBex.Core.Services.Deployment.Splunk;

/// <summary>
/// WinRM transport for Windows Splunk servers. Each RunAsync call is
/// a fresh PowerShell pipeline session (WinRmHelper.InvokeAsync), so
/// nothing carries between steps. StageFilesAsync creates the staging
/// dir with a locked-down ACL (SYSTEM + Administrators only) and writes
/// each file base64-encoded with [System.IO.File]::WriteAllBytes.
/// </summary>
internal class WinRmSplunkTransport : ISplunkTransport
{
    private readonly string _host;
    private readonly int _port;
    private readonly bool _ignoreCertErrors;
    private readonly string? _username;
    private readonly string? _password;
    /// <summary>
    /// Must match the literal the staging script prints on its last line; the output is searched
    /// for it with an ordinal comparison.
    /// </summary>
    internal const string StageDoneMarker = "TELDABEX_SPLUNK_STAGED";

    public WinRmSplunkTransport(string host, int port, bool ignoreCertErrors, string? username, string? password)
    {
        _host = host;
        _port = port;
        _ignoreCertErrors = ignoreCertErrors;
        _username = username;
        _password = password;
    }

    public virtual Task<string> RunAsync(string script, TimeSpan timeout, CancellationToken ct, bool elevate = true)
        // WinRM always connects as a local administrator (already elevated) — `elevate` is ignored.
        => WinRmHelper.InvokeAsync(_host, _port, _ignoreCertErrors, _username, _password, script, timeout, ct);

    public async Task StageFilesAsync(string stagingDir, IReadOnlyList<(string remotePath, string content)> files, CancellationToken ct)
    {
        var sb = new StringBuilder();
        sb.AppendLine("$ErrorActionPreference = 'Stop'");
        // Doubling single quotes keeps the path inside a PowerShell single-quoted literal, so a'b
        // becomes 'a''b'.
        sb.AppendLine($"$dir = '{stagingDir.Replace("'", "''")}'");
        sb.AppendLine("New-Item -ItemType Directory -Path $dir -Force | Out-Null");
        sb.AppendLine("$acl = Get-Acl $dir");
        // Turns off inheritance without copying the inherited rules, and the next line removes the
        // explicit rules. Only the two rules added below remain.
        sb.AppendLine("$acl.SetAccessRuleProtection($true, $false)");
        sb.AppendLine("$acl.Access | ForEach-Object { [void]$acl.RemoveAccessRule($_) }");
        sb.AppendLine("foreach ($id in 'NT AUTHORITY\\SYSTEM','BUILTIN\\Administrators') {");
        sb.AppendLine("  $acl.AddAccessRule((New-Object System.Security.AccessControl.FileSystemAccessRule(");
        sb.AppendLine("    $id,'FullControl','ContainerInherit,ObjectInherit','None','Allow')))");
        sb.AppendLine("}");
        sb.AppendLine("Set-Acl -Path $dir -AclObject $acl");
        foreach (var (remotePath, content) in files)
        {
            // Base64 keeps the PEM text out of PowerShell quoting; the remote side writes the
            // decoded UTF-8 bytes unchanged.
            string b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(content));
            sb.AppendLine($"$p = '{remotePath.Replace("'", "''")}'");
            sb.AppendLine($"$bytes = [Convert]::FromBase64String('{b64}')");
            sb.AppendLine("[System.IO.File]::WriteAllBytes($p, $bytes)");
        }
        sb.AppendLine("Write-Output 'TELDABEX_SPLUNK_STAGED'");

        string output = await RunAsync(sb.ToString(), TimeSpan.FromSeconds(120), ct);
        // With ErrorActionPreference set to Stop, any failing step ends the script before the
        // marker is printed. A missing marker therefore means staging stopped partway.
        if (!output.Contains(StageDoneMarker, StringComparison.Ordinal))
            throw new InvalidOperationException($"Staging certificate files on {_host} did not complete: {Truncate(output)}");
    }

    /// <summary>
    /// Caps error text at max characters: a 700-character output keeps its first 600 plus "...",
    /// and null or empty input gives an empty string.
    /// </summary>
    private static string Truncate(string? s, int max = 600) =>
        string.IsNullOrEmpty(s) ? "" : s.Length <= max ? s : s[..max] + "...";

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
