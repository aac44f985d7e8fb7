/*
 * Installs an agent on a Windows machine by running PowerShell scripts over WinRM. Both public
 * operations take the ports the probe found and pick the first WinRM port that runs a script,
 * HTTPS before HTTP; every later call reuses that port. Each script prints a marker line, which
 * the C# side finds in standard output and splits on '|'. Installing must go in order: the init
 * script creates the staging file at full length, the chunk scripts fill it at their offsets, and
 * the install script checks the hash, writes the config, runs msiexec and reports the exit code
 * and the installed version.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace Syvanex.TeldaBex.Core.Services.AgentRollout;

public sealed class WinRmAgentPushTransport : IAgentPushTransport
{
    /// <summary>
    /// Limits each single call: the preflight, the staging setup and every try of every chunk.
    /// </summary>
    private static readonly TimeSpan CallTimeout = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Limits the whole install script, which hashes the file and waits for msiexec to finish.
    /// </summary>
    private static readonly TimeSpan InstallTimeout = TimeSpan.FromMinutes(12);

    /// <summary>The installer is sent in chunks of this size.</summary>
    internal const int ChunkBytes = 96 * 1024;

    /// <summary>Chunks in flight at once.</summary>
    internal const int Parallelism = 8;

    /// <summary>A chunk is retried this many times before the copy is declared failed.</summary>
    private const int ChunkAttempts = 3;

    /// <summary>
    /// The init script deletes and recreates this folder, so files left from an earlier push are
    /// removed first.
    /// </summary>
    private const string StageDir = @"C:\Windows\Temp\TeldaBexPush";

    internal const string PreflightScript =
        "$ErrorActionPreference='Stop'\n" +
        "$os=(Get-CimInstance Win32_OperatingSystem).Caption\n" +
        "$exe='C:\\Program Files\\Syvanex\\TeldaBex\\Agent\\Syvanex.TeldaBex.Agent.Windows.exe'\n" +
        "$v=''\n" +
        "if (Test-Path -LiteralPath $exe) { $v=(Get-Item -LiteralPath $exe).VersionInfo.FileVersion }\n" +
        "'TELDABEX_PREFLIGHT|' + $os + '|' + $v\n";

    /// <summary>
    /// File names are pasted straight into single-quoted script strings. This pattern allows only
    /// letters, digits, '.', '_' and '-', so a name can hold no quote, space or path separator.
    /// </summary>
    private static readonly Regex SafeName = new("^[A-Za-z0-9._-]+$", RegexOptions.Compiled);

    /// <summary>
    /// Reports which WinRM ports answered. Both the parameterless overloads use it.
    /// </summary>
    private readonly IPushPortProbe _probe;
    /// <summary>
    /// Runs every script. It signals transport failures by throwing, which the port fallback and
    /// the chunk retries depend on.
    /// </summary>
    private readonly IRemoteScriptRunner _runner;
    private readonly ILogger<WinRmAgentPushTransport> _logger;

    public WinRmAgentPushTransport(IPushPortProbe probe, IRemoteScriptRunner runner,
        ILogger<WinRmAgentPushTransport> logger)
    {
        _probe = probe;
        _runner = runner;
        _logger = logger;
    }

    public bool IsSupported => true;

    /// <summary>
    /// An empty or blank host is rejected before any probing. Any other host is probed and passed
    /// to the overload below.
    /// </summary>
    public async Task<PushPreflight> PreflightAsync(string host, AgentPushCredential credential, CancellationToken ct = default)
    {
        host = host.Trim();
        if (host.Length == 0)
            return new PushPreflight(host, PushPreflightStatus.Failed, null, null, "Empty host name.", null);
        var ports = await _probe.ProbeAsync(host, ct);
        return await PreflightAsync(host, credential, ports, ct);
    }

    public async Task<PushPreflight> PreflightAsync(string host, AgentPushCredential credential, PushPorts ports, CancellationToken ct = default)
    {
        // Without an open WinRM port no script is tried, and the result is Unreachable along with
        // a firewall hint.
        if (!ports.CanUseWinRm)
            return new PushPreflight(host, PushPreflightStatus.Unreachable, null, null,
                $"WinRM did not answer: {ports.Summary()}.",
                "Allow WinRM through the firewall (TCP 5985 or 5986) and make sure it is enabled on the machine.");

        try
        {
            var (port, result) = await RunFirstAsync(host, credential, ports, PreflightScript, CallTimeout, ct);
            // A run whose output has no marker line counts as failed even when the exit code is 0.
            var line = ResultLine(result.StdOut, "TELDABEX_PREFLIGHT");
            if (result.ExitCode != 0 || line is null)
                return new PushPreflight(host, PushPreflightStatus.Failed, null, null,
                    $"WinRM ({port}) ran the check but it failed: {Clean(result.StdErr, result.StdOut)}", null);

            var parts = line.Split('|');
            // After the marker is stripped, parts[0] is the OS caption and parts[1] the version.
            // For example, "OS|1.2.0" gives AgentPresent with version "1.2.0", while "OS|" gives
            // Ready.
            var os = parts.Length > 0 && parts[0].Length > 0 ? parts[0] : null;
            var version = parts.Length > 1 && parts[1].Length > 0 ? parts[1] : null;
            var note = port == 5986 ? "WinRM over HTTPS (5986)" : "WinRM (5985)";
            return version is null
                ? new PushPreflight(host, PushPreflightStatus.Ready, null, os, note, null)
                : new PushPreflight(host, PushPreflightStatus.AgentPresent, version, os, note, null);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // The exception text is matched against known patterns to choose the status and the
            // hint.
            var (status, hint) = Diagnose(ex);
            return new PushPreflight(host, status, null, null, Clean(ex.Message), hint);
        }
    }

    public async Task<AgentPushResult> InstallAsync(string host, AgentPushCredential credential, AgentPushPayload payload, CancellationToken ct = default)
    {
        // Trims the host and probes its ports, then calls the overload below.
        host = host.Trim();
        var ports = await _probe.ProbeAsync(host, ct);
        return await InstallAsync(host, credential, payload, ports, ct);
    }

    /// <summary>
    /// The installer is copied in chunks, its SHA-256 is checked on the machine against the one taken
    /// here, and msiexec is run with the agent configuration written beside it.
    /// </summary>
    public async Task<AgentPushResult> InstallAsync(string host, AgentPushCredential credential, AgentPushPayload payload, PushPorts ports, CancellationToken ct = default)
    {
        // Checked before any remote call, because both names are spliced into every staging
        // script.
        if (!SafeName.IsMatch(payload.MsiFileName) || !SafeName.IsMatch(payload.ConfigFileName))
            return new AgentPushResult(false, null, "The installer or config file name is not safe to send.", null, null);

        if (!ports.CanUseWinRm)
            return new AgentPushResult(false, null,
                $"WinRM did not answer: {ports.Summary()}.",
                "Allow WinRM through the firewall (TCP 5985 or 5986) and make sure it is enabled on the machine.", null);

        try
        {
            var msi = payload.MsiBytes;
            // The staging file is created at the full MSI length before any chunk is sent. Each
            // chunk script opens the file with FileMode.Open and seeks to its offset, so the file
            // must already exist.
            var (port, initialized) = await RunFirstAsync(host, credential, ports,
                InitScript(payload.MsiFileName, msi.Length), CallTimeout, ct);
            if (initialized.ExitCode != 0 || ResultLine(initialized.StdOut, "TELDABEX_OK") is null)
                return new AgentPushResult(false, null,
                    $"Could not prepare the staging folder: {Clean(initialized.StdErr, initialized.StdOut)}", null, null);

            var failure = await CopyChunksAsync(host, port, credential, payload.MsiFileName, msi, ct);
            if (failure is not null)
                return new AgentPushResult(false, null, failure, null, null);

            // Convert.ToHexString gives uppercase hex, the same form that Get-FileHash prints.
            var expectedHash = Convert.ToHexString(SHA256.HashData(msi));
            // The config is sent as Base64, so quotes in the XML cannot end the single-quoted
            // string in the script.
            var configBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(payload.ConfigXml));
            // This call goes straight to the port the init step chose, with no fallback to the
            // other port.
            var installed = await _runner.RunAsync(host, port, useHttps: port == 5986, credential,
                InstallScript(payload.MsiFileName, payload.ConfigFileName, expectedHash, configBase64), InstallTimeout, ct);

            // This marker is checked first because the install script prints it and exits before
            // writing the config or running msiexec.
            var mismatch = ResultLine(installed.StdOut, "TELDABEX_HASH_MISMATCH");
            if (mismatch is not null)
                return new AgentPushResult(false, null,
                    $"The installer was damaged in transit (checksum mismatch), so it was not run. {mismatch}",
                    "Run the install again; if it repeats, the connection is altering data.", null);

            var line = ResultLine(installed.StdOut, "TELDABEX_INSTALL");
            if (line is null)
                return new AgentPushResult(false, null,
                    $"The install step gave no result: {Clean(installed.StdErr, installed.StdOut)}", null, null);

            var parts = line.Split('|');
            // For "TELDABEX_INSTALL|3010|2.4.1|", exitCode is 3010, version is "2.4.1" and tail is
            // empty, which gives a success with the restart note.
            int? exitCode = parts.Length > 0 && int.TryParse(parts[0], out var code) ? code : null;
            var version = parts.Length > 1 && parts[1].Length > 0 ? parts[1] : null;
            var tail = parts.Length > 2 ? parts[2] : "";

            // 0 is a plain success. 1641 and 3010 also count as success, but with a restart.
            if (exitCode is 0 or 1641 or 3010)
            {
                var restart = exitCode is 1641 or 3010 ? " (the machine is restarting or needs a restart)" : "";
                return new AgentPushResult(true, exitCode,
                    $"Installed agent {version ?? "(version unknown)"} over WinRM{restart}.", null, version);
            }

            // With no usable exit code the message says "no status", and the last log lines on the
            // machine are appended.
            return new AgentPushResult(false, exitCode,
                $"The installer exited with {exitCode?.ToString() ?? "no status"}. {tail}".Trim(),
                DiagnoseMsi(exitCode), version);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Agent rollout (WinRM) to {Host} failed", host);
            // Only the hint from Diagnose is used, because an install result carries no preflight
            // status.
            return new AgentPushResult(false, null, Clean(ex.Message), Diagnose(ex).Hint, null);
        }
    }

    /// <summary>
    /// The copy moves up to <see cref="Parallelism"/> chunks at a time. Every chunk carries its own
    /// offset, so they may land in any order and a retried chunk only rewrites the same bytes. The
    /// first chunk that fails all its tries stops the rest, and its reason is returned.
    /// </summary>
    private async Task<string?> CopyChunksAsync(string host, int port, AgentPushCredential credential,
        string fileName, byte[] msi, CancellationToken ct)
    {
        // Cancelled either by the caller or by the first chunk that runs out of tries. The latter
        // stops the waiting and running chunks.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        using var gate = new SemaphoreSlim(Parallelism);

        string? failure = null;
        var failureLock = new object();

        async Task SendChunk(int offset)
        {
            // The wait sits outside the try, so a wait cancelled before it takes a slot never
            // releases one.
            await gate.WaitAsync(stop.Token);
            try
            {
                // The last chunk may be short. For a 250,000-byte MSI the offsets are 0, 98,304
                // and 196,608, and the last chunk is 53,392 bytes.
                var length = Math.Min(ChunkBytes, msi.Length - offset);
                var script = ChunkScript(fileName, offset, Convert.ToBase64String(msi, offset, length));

                var lastError = "";
                for (var attempt = 1; attempt <= ChunkAttempts; attempt++)
                {
                    // Stops retrying as soon as another chunk has failed or the caller has
                    // cancelled.
                    stop.Token.ThrowIfCancellationRequested();
                    try
                    {
                        var result = await _runner.RunAsync(host, port, useHttps: port == 5986, credential, script, CallTimeout, stop.Token);
                        // A chunk succeeds only with exit code 0 and the TELDABEX_OK marker.
                        // Anything else uses up one try.
                        if (result.ExitCode == 0 && ResultLine(result.StdOut, "TELDABEX_OK") is not null)
                            return;
                        lastError = Clean(result.StdErr, result.StdOut);
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex) { lastError = ex.Message; }
                }

                // Several chunks can fail at once. The lock and ??= keep only the first reason.
                lock (failureLock)
                    failure ??= $"Copying the installer stopped at byte {offset:N0} of {msi.Length:N0} after {ChunkAttempts} tries: {lastError}";
                stop.Cancel();
            }
            finally
            {
                gate.Release();
            }
        }

        // Every chunk task is started at once, and the semaphore keeps all but eight waiting. An
        // empty MSI starts none and counts as a successful copy.
        var tasks = new List<Task>();
        for (var offset = 0; offset < msi.Length; offset += ChunkBytes)
            tasks.Add(SendChunk(offset));

        try
        {
            await Task.WhenAll(tasks);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // A failed chunk cancels the rest; the recorded reason is what is reported, not this.
        }
        // If the caller cancelled while WhenAll finished without faulting, the cancellation is
        // still raised here.
        ct.ThrowIfCancellationRequested();

        return failure;
    }

    /// <summary>
    /// Removes inherited permissions from the folder and grants full control only to the two
    /// accounts named by SID. SetLength sets the file to its final size, so every chunk offset
    /// falls inside it.
    /// </summary>
    internal static string InitScript(string fileName, int totalBytes) =>
        "$ErrorActionPreference='Stop'\n" +
        "$d='" + StageDir + "'\n" +
        "if (Test-Path -LiteralPath $d) { Remove-Item -LiteralPath $d -Recurse -Force }\n" +
        "New-Item -ItemType Directory -Path $d -Force | Out-Null\n" +
        "& icacls.exe $d /inheritance:r /grant:r '*S-1-5-18:(OI)(CI)F' '*S-1-5-32-544:(OI)(CI)F' | Out-Null\n" +
        $"$fs=[IO.File]::Create('{StageDir}\\{fileName}')\n" +
        $"try {{ $fs.SetLength({totalBytes}) }} finally {{ $fs.Dispose() }}\n" +
        "'TELDABEX_OK'\n";

    /// <summary>
    /// The file is opened with FileShare.ReadWrite, so up to eight chunk scripts can write to the
    /// same file at once, each at its own offset.
    /// </summary>
    internal static string ChunkScript(string fileName, int offset, string base64) =>
        "$ErrorActionPreference='Stop'\n" +
        $"$p='{StageDir}\\{fileName}'\n" +
        "$bytes=[Convert]::FromBase64String('" + base64 + "')\n" +
        "$fs=[IO.File]::Open($p,[IO.FileMode]::Open,[IO.FileAccess]::Write,[IO.FileShare]::ReadWrite)\n" +
        "try {\n" +
        $"  $fs.Seek({offset},[IO.SeekOrigin]::Begin) | Out-Null\n" +
        "  $fs.Write($bytes,0,$bytes.Length)\n" +
        "} finally { $fs.Dispose() }\n" +
        "'TELDABEX_OK'\n";

    /// <summary>
    /// The config is written only after the hash matches and is deleted once msiexec ends. On
    /// success the MSI is deleted too. On failure the last six log lines are kept, with '|'
    /// replaced by spaces so they stay in the single last field of the result line.
    /// </summary>
    internal static string InstallScript(string msiName, string configName, string expectedSha256, string configBase64) =>
        "$ErrorActionPreference='Stop'\n" +
        "$d='" + StageDir + "'\n" +
        "$msi=Join-Path $d '" + msiName + "'\n" +
        "$cfg=Join-Path $d '" + configName + "'\n" +
        "$log=Join-Path $d 'install.log'\n" +
        "$hash=(Get-FileHash -LiteralPath $msi -Algorithm SHA256).Hash\n" +
        "if ($hash -ne '" + expectedSha256 + "') { 'TELDABEX_HASH_MISMATCH|' + $hash; exit 1 }\n" +
        "[IO.File]::WriteAllBytes($cfg,[Convert]::FromBase64String('" + configBase64 + "'))\n" +
        "$p=Start-Process -FilePath msiexec.exe -Wait -PassThru -ArgumentList @('/qn','/i',('\"'+$msi+'\"'),('CONFIG=\"'+$cfg+'\"'),'/l*v',('\"'+$log+'\"'))\n" +
        "$code=$p.ExitCode\n" +
        "Remove-Item -LiteralPath $cfg -Force -ErrorAction SilentlyContinue\n" +
        "$exe='C:\\Program Files\\Syvanex\\TeldaBex\\Agent\\Syvanex.TeldaBex.Agent.Windows.exe'\n" +
        "$v=''\n" +
        "if (Test-Path -LiteralPath $exe) { $v=(Get-Item -LiteralPath $exe).VersionInfo.FileVersion }\n" +
        "$tail=''\n" +
        "if ($code -ne 0 -and $code -ne 3010 -and $code -ne 1641) { $tail=((Get-Content -LiteralPath $log -Tail 6 -ErrorAction SilentlyContinue) -join ' ') -replace '\\|',' ' }\n" +
        "else { Remove-Item -LiteralPath $msi -Force -ErrorAction SilentlyContinue }\n" +
        "'TELDABEX_INSTALL|' + $code + '|' + $v + '|' + $tail\n";

    /// <summary>Runs the script on the first WinRM port that works, HTTPS before HTTP.</summary>
    private async Task<(int Port, RemoteScriptResult Result)> RunFirstAsync(string host, AgentPushCredential credential,
        PushPorts ports, string script, TimeSpan timeout, CancellationToken ct)
    {
        // Only a thrown exception moves on to the next port. A script that runs but fails on 5986
        // is returned without trying 5985.
        Exception? lastError = null;
        foreach (var port in new[] { 5986, 5985 })
        {
            if (port == 5986 && !ports.WinRmHttps5986) continue;
            if (port == 5985 && !ports.WinRmHttp5985) continue;
            try
            {
                var result = await _runner.RunAsync(host, port, useHttps: port == 5986, credential, script, timeout, ct);
                return (port, result);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                lastError = ex;
                _logger.LogDebug(ex, "WinRM port {Port} on {Host} did not work", port, host);
            }
        }
        // With neither port flagged open, no attempt is made and InvalidOperationException is
        // thrown.
        throw lastError ?? new InvalidOperationException("WinRM is not reachable.");
    }

    /// <summary>
    /// Returns the text after "marker|", an empty string if the line holds the marker with no '|'
    /// after it, or null if no line starts with the marker. Trim removes the '\r' left by Windows
    /// line endings.
    /// </summary>
    internal static string? ResultLine(string stdout, string marker)
    {
        foreach (var raw in stdout.Split('\n'))
        {
            var line = raw.Trim();
            if (!line.StartsWith(marker, StringComparison.Ordinal))
                continue;
            return line.Length > marker.Length && line[marker.Length] == '|'
                ? line[(marker.Length + 1)..]
                : "";
        }
        return null;
    }

    /// <summary>
    /// Skips null or blank parts and turns line breaks into spaces so the message stays on one
    /// line. It returns "(no output)" when nothing remains.
    /// </summary>
    private static string Clean(params string?[] texts)
    {
        var text = string.Join(" ", texts.Where(t => !string.IsNullOrWhiteSpace(t)))
            .Replace("\r", " ").Replace("\n", " ").Trim();
        return text.Length > 0 ? text : "(no output)";
    }

    private static (PushPreflightStatus Status, string? Hint) Diagnose(Exception ex)
    {
        // The checks run in this order: credentials, then certificate/TLS, then name resolution. A
        // message that matches more than one gets the first match. Any message containing "401"
        // counts as access denied.
        var message = ex.Message;
        if (message.Contains("401", StringComparison.Ordinal)
            || message.Contains("Unauthorized", StringComparison.OrdinalIgnoreCase)
            || message.Contains("Access is denied", StringComparison.OrdinalIgnoreCase))
            return (PushPreflightStatus.AccessDenied,
                "WinRM refused the credentials. Use an account that is a local administrator on the machine (DOMAIN\\user or user@domain). A local administrator that is not the built-in Administrator is filtered by remote UAC unless LocalAccountTokenFilterPolicy is set to 1.");
        if (message.Contains("certificate", StringComparison.OrdinalIgnoreCase)
            || message.Contains("SSL", StringComparison.Ordinal)
            || message.Contains("TLS", StringComparison.Ordinal))
            return (PushPreflightStatus.Failed,
                "The WinRM HTTPS certificate on the machine was not accepted (expired or not trusted). WinRM over HTTP (5985) needs no certificate if you can allow it.");
        if (message.Contains("No such host", StringComparison.OrdinalIgnoreCase))
            return (PushPreflightStatus.NameNotResolved, "The name did not resolve. Try the IP address.");
        return (PushPreflightStatus.Failed, null);
    }

    /// <summary>
    /// Gives a hint only for the exit codes listed. Any other code, or none, gives no hint.
    /// </summary>
    private static string? DiagnoseMsi(int? exitCode) => exitCode switch
    {
        1618 => "Another installation is already in progress on the target. Retry once it finishes.",
        1603 => "A fatal installer error, usually a local condition on the target. The log is C:\\Windows\\Temp\\TeldaBexPush\\install.log on the machine.",
        1619 or 1620 => "The installer package could not be opened, which normally means the copy was damaged.",
        _ => null,
    };
}
