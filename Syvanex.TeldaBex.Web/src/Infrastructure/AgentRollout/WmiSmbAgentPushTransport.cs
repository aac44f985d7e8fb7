/*
 * Deploys an agent MSI to a remote Windows machine by copying files through the c$ admin share and
 * starting msiexec through WMI. PreflightAsync connects to WMI, reads the OS caption and looks for
 * the installed agent executable on the share, which tells it whether the machine is reachable and
 * which version is present. InstallAsync stages the MSI and config, starts msiexec and polls until
 * that process is gone. It then reads the exit status from the verbose log and the installed
 * version back through the same share session. Both methods run their blocking work on a
 * thread-pool task and turn any exception into a status and a plain-language detail through
 * Diagnose.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;
using Syvanex.TeldaBex.Core.Services.AgentRollout;

namespace Syvanex.TeldaBex.Web.Infrastructure.AgentRollout;

/// <summary>
/// Pushes the agent over WMI/DCOM while staging the MSI over SMB.
///
///  *  The MSI and its config are copied through the admin share c$ to c:\windows\temp. msiexec is then started there
///     through Win32_Process.Create and writes a verbose log next to them. That log is read back over the share to get
///     the installer's exit status.
///
///  *  Remote UAC filters the token of a local administrator that is not built in, so such an account connects but cannot
///     change the machine. The built-in Administrator (RID 500) is exempt, and a domain account keeps its rights.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WmiSmbAgentPushTransport : IAgentPushTransport
{
    /// <summary>Under c:\windows\temp, which every Windows machine provides.</summary>
    private const string RemoteStageDir = @"C:\Windows\Temp\teldabex-rollout";

    private readonly ILogger<WmiSmbAgentPushTransport> _logger;

    public WmiSmbAgentPushTransport(ILogger<WmiSmbAgentPushTransport> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// True only when this server runs on Windows, since WMI and mpr.dll exist nowhere else.
    /// </summary>
    public bool IsSupported => OperatingSystem.IsWindows();

    public async Task<PushPreflight> PreflightAsync(string host, AgentPushCredential credential, CancellationToken ct = default)
    {
        host = host.Trim();
        // A blank or whitespace-only host fails at once, without any network call.
        if (host.Length == 0)
        {
            return new PushPreflight(host, PushPreflightStatus.Failed, null, null, "Empty host name.", null);
        }

        return await Task.Run(() =>
        {
            try
            {
                // WMI is connected first, so a DCOM or credential failure surfaces before the
                // share is touched. Any throw lands in the catch below.
                var scope = ConnectWmi(host, credential);

                // The share proves the admin share is reachable and the credential works there.
                string? caption = QueryFirst(scope, "SELECT Caption FROM Win32_OperatingSystem")?["Caption"]?.ToString();
                // Stays null when the agent executable is absent, and that null is what selects
                // Reachable over AlreadyInstalled.
                string? currentVersion = null;
                using (var share = SmbSession.Connect(host, credential, _logger))
                {
                    string installed = Path.Combine(share.Root, @"Program Files\Syvanex\TeldaBex\Agent\Syvanex.TeldaBex.Agent.Windows.exe");
                    if (File.Exists(installed))
                    {
                        // The version comes from the file's version resource, read across the
                        // share, so the agent does not have to be running.
                        currentVersion = FileVersionInfo.GetVersionInfo(installed).FileVersion;
                    }
                }

                return currentVersion is null
                    ? new PushPreflight(host, PushPreflightStatus.Reachable, null, caption, null, null)
                    : new PushPreflight(host, PushPreflightStatus.AlreadyInstalled, currentVersion, caption, null, null);
            }
            catch (Exception exception)
            {
                // Diagnose supplies the status, so a refused password reports CredentialRejected
                // rather than a generic failure.
                var (status, detail) = Diagnose(exception);
                return new PushPreflight(host, status, null, null, Clean(exception.Message), detail);
            }
        }, ct);
    }

    // The task blocks on WMI/SMB, which has no async surface worth using.
    public async Task<AgentPushResult> InstallAsync(string host, AgentPushCredential credential, AgentPushPayload payload, CancellationToken ct = default)
    {
        host = host.Trim();
        return await Task.Run(() =>
        {
            // The UTC timestamp, down to the second, gives each run its own log name, so an older
            // log in the staging folder is never read as this run's outcome.
            string logName = $"teldabex-agent-install-{DateTime.UtcNow:yyyyMMddHHmmss}.log";
            try
            {
                // The share session stays open for the whole install, because the log and the
                // installed version are read through it after msiexec exits.
                using var share = SmbSession.Connect(host, credential, _logger);
                // Strips the drive prefix so the stage folder maps onto the share, so \\host\c$
                // plus Windows\Temp\teldabex-rollout gives the same folder msiexec sees as
                // C:\Windows\Temp\teldabex-rollout.
                string stageDir = Path.Combine(share.Root, RemoteStageDir.Replace(@"C:\", "", StringComparison.OrdinalIgnoreCase));
                Directory.CreateDirectory(stageDir);

                string localMsi = Path.Combine(stageDir, payload.MsiFileName);
                string localConfig = Path.Combine(stageDir, payload.ConfigFileName);
                // Overwrites any file of the same name left by an earlier push.
                File.WriteAllBytes(localMsi, payload.MsiBytes);
                File.WriteAllText(localConfig, payload.ConfigXml);
                // msiexec takes the config path through CONFIG.

                string remoteMsi = Path.Combine(RemoteStageDir, payload.MsiFileName);
                // These paths are built from RemoteStageDir, so they are the paths as the target
                // machine sees them, unlike localMsi and localConfig, which go through the share.
                string remoteConfig = Path.Combine(RemoteStageDir, payload.ConfigFileName);
                string remoteLog = Path.Combine(RemoteStageDir, logName);
                // /qn runs the install with no UI, and /l*v writes a verbose log. That log holds
                // the status line ReadMsiExitCode looks for.
                string commandLine = $"msiexec.exe /qn /i \"{remoteMsi}\" CONFIG=\"{remoteConfig}\" /l*v \"{remoteLog}\"";

                var scope = ConnectWmi(host, credential);
                // Only the process id comes back, and WaitForExit polls on it.
                uint pid = StartProcess(scope, commandLine);
                _logger.LogInformation("Agent rollout: started msiexec (pid {Pid}) on {Host}", pid, host);

                // Blocks for up to ten minutes. A timeout or a cancellation throws and is reported
                // by the catch below as a failed push.
                WaitForExit(scope, pid, TimeSpan.FromMinutes(10), ct);

                // ---------------------------------------------------------------- outcome
                string localLog = Path.Combine(stageDir, logName);
                // Null when the log is missing or has no status line, and the message then says
                // "no status".
                int? exitCode = ReadMsiExitCode(localLog);
                string? installedVersion = ReadInstalledVersion(share.Root);
                // The config is deleted whatever the outcome. The log is always left in place.
                TryDelete(localConfig);
                // 3010 counts as success but adds the note that the target needs a reboot.
                if (exitCode is 0 or 3010)
                {
                    // The MSI is removed only on success, so after a failed push the staged
                    // package stays on the target.
                    TryDelete(localMsi);
                    return new AgentPushResult(true, exitCode,
                        "Installed agent " + (installedVersion ?? "(version unknown)") + (exitCode == 3010 ? " (a reboot is pending on the target)" : "") + ".",
                        null, installedVersion);
                }

                // The last five log lines are appended to the message, since they usually name the
                // failing action.
                string tail = ReadLogTail(localLog);
                return new AgentPushResult(false, exitCode,
                    "The installer exited with " + (exitCode?.ToString() ?? "no status") + ". " + tail,
                    DiagnoseMsi(exitCode), installedVersion);
            }
            catch (Exception exception)
            {
                var (_, detail) = Diagnose(exception);
                _logger.LogError(exception, "Agent rollout to {Host} failed", host);
                return new AgentPushResult(false, null, Clean(exception.Message), detail, null);
            }
        }, ct);
    }

    // ---------------------------------------------------------------- execution

    private static ManagementScope ConnectWmi(string host, AgentPushCredential credential)
    {
        // These credentials authenticate the DCOM connection. Impersonate lets the remote provider
        // act as this account.
        var options = new ConnectionOptions
        {
            Username = credential.Username,
            Password = credential.Password,
            Impersonation = ImpersonationLevel.Impersonate,
            Authentication = AuthenticationLevel.PacketPrivacy,      // WMI encrypts every call
            Timeout = TimeSpan.FromSeconds(45),
        };
        // Always the root\cimv2 namespace, which holds Win32_OperatingSystem and Win32_Process.
        var scope = new ManagementScope($@"\\{host}\root\cimv2", options);
        // Throws on a network or credential failure. The callers' catch blocks pass that exception
        // to Diagnose.
        scope.Connect();
        return scope;
    }

    /// <summary>
    /// Returns the first row of the query, or null when it matches nothing. WaitForExit reads that
    /// null as a sign that the process has ended.
    /// </summary>
    private static ManagementBaseObject? QueryFirst(ManagementScope scope, string wql)
    {
        using var results = new ManagementObjectSearcher(scope, new ObjectQuery(wql));
        using var rows = results.Get();
        foreach (ManagementBaseObject row in rows)
        {
            return row;
        }

        return null;
    }

    private static uint StartProcess(ManagementScope scope, string commandLine)
    {
        using var clazz = new ManagementClass(scope, new ManagementPath("Win32_Process"), null);
        using ManagementBaseObject inParameters = clazz.GetMethodParameters("Create");
        inParameters["CommandLine"] = commandLine;
        using ManagementBaseObject output = clazz.InvokeMethod("Create", inParameters, null);
        // A nonzero value means the process never started. For example, 2 becomes
        // "Win32_Process.Create returned 2 (access denied)."
        uint returnValue = Convert.ToUInt32(output["ReturnValue"]);
        if (returnValue != 0)
        {
            throw new InvalidOperationException($"Win32_Process.Create returned {returnValue} ({DescribeCreateReturn(returnValue)}).");
        }

        return Convert.ToUInt32(output["ProcessId"]);
    }

    private static void WaitForExit(ManagementScope scope, uint pid, TimeSpan timeout, CancellationToken ct)
    {
        // msiexec /qn is fast; a service start-up can keep it busy for a while.
        DateTime deadline = DateTime.UtcNow + timeout;
        // Sleeps before each check, so the first look comes three seconds after the start. A
        // ten-minute timeout allows about 200 polls.
        while (DateTime.UtcNow < deadline)
        {
            // Cancellation is seen only between polls, so it can wait up to three seconds to take
            // effect.
            ct.ThrowIfCancellationRequested();
            Thread.Sleep(TimeSpan.FromSeconds(3));
            // The process counts as finished once no Win32_Process row has its id.
            if (QueryFirst(scope, $"SELECT ProcessId FROM Win32_Process WHERE ProcessId = {pid}") is null)
            {
                return;
            }
        }

        throw new TimeoutException(
            $"The installer was still running after {timeout.TotalMinutes:0} minutes. It may be waiting on " +
            "another installation (msiexec is single-instance) — check the target.");
    }

    private static int? ReadMsiExitCode(string logPath)
    {
        if (!File.Exists(logPath))
        {
            return null;
        }

        // Scans from the last line backwards, so the final status line in the log wins over any
        // earlier one.
        foreach (string line in File.ReadLines(logPath).ToList().AsEnumerable().Reverse())
        {
            int at = line.IndexOf("Installation success or error status:", StringComparison.OrdinalIgnoreCase);
            if (at >= 0)
            {
                // Keeps only the digits after the marker, so "...error status: 1603." parses to
                // 1603.
                string digits = new(line[(at + "Installation success or error status:".Length)..].Where(char.IsDigit).ToArray());
                if (int.TryParse(digits, out int status))
                {
                    return status;
                }
            }
        }

        return null;
    }

    private static string ReadLogTail(string logPath)
    {
        if (!File.Exists(logPath))
        {
            return "No installer log was produced.";
        }

        try
        {
            // Only the last five lines are kept, and each is trimmed before the lines are joined
            // with " | ".
            string[] lines = File.ReadLines(logPath).TakeLast(5).ToArray();
            return "Installer log: " + string.Join(" | ", lines.Select(l => l.Trim()));
        }
        catch
        {
            return "The installer log could not be read.";
        }
    }

    /// <summary>
    /// Checks the same executable path as the preflight, and returns null when the file is missing
    /// or can't be read.
    /// </summary>
    private static string? ReadInstalledVersion(string shareRoot)
    {
        try
        {
            string exe = Path.Combine(shareRoot, @"Program Files\Syvanex\TeldaBex\Agent\Syvanex.TeldaBex.Agent.Windows.exe");
            return File.Exists(exe) ? FileVersionInfo.GetVersionInfo(exe).FileVersion : null;
        }
        catch
        {
            return null;
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Failing to delete here must not fail a successful push.
        }
    }

    // ---------------------------------------------------------------- diagnostics

    private static (PushPreflightStatus Status, string? Detail) Diagnose(Exception ex)
    {
        // A COMException supplies an HRESULT and a ManagementException its WMI status code. Other
        // exceptions, such as the Win32Exception from SmbSession, are matched by their message text alone.
        int hr = ex switch
        {
            COMException c => c.HResult,
            ManagementException m => (int)m.ErrorCode,
            _ => 0,
        };
        string message = ex.Message;

        // The checks run in order and the first match wins. The fallback at the end returns Failed
        // with no detail.
        if (hr == unchecked((int)0x800706BA) || message.Contains("RPC server is unavailable", StringComparison.OrdinalIgnoreCase))
        {
            return (PushPreflightStatus.FirewallOrService,
                "The machine did not answer on RPC/DCOM (TCP 135 plus a dynamic port range). That is usually a firewall: " +
                "allow \"Windows Management Instrumentation (DCOM-In)\" and RPC, or enable WinRM on the machine (TCP 5985 or 5986): " +
                "the push then installs over WinRM.");
        }

        if (hr == unchecked((int)0x80070005) || message.Contains("Access is denied", StringComparison.OrdinalIgnoreCase))
        {
            return (PushPreflightStatus.CredentialRejected,
                "The credentials were refused, OR they are a LOCAL administrator on a machine that is not domain-joined — " +
                "in which case remote UAC filters the token and the account arrives with no administrative rights even though " +
                "the password is correct. The built-in Administrator (RID 500) is exempt; any other local account needs " +
                "LocalAccountTokenFilterPolicy=1.");
        }

        if (message.Contains("target account name is incorrect", StringComparison.OrdinalIgnoreCase))
        {
            return (PushPreflightStatus.CredentialRejected,
                "Kerberos could not match the name to the machine's identity (error 1396). Connecting by IP address forces NTLM " +
                "and usually works; a stale SPN or a broken domain trust is the underlying cause.");
        }

        // Win32Exception takes its message from the system text for its error code, so SMB
        // failures from SmbSession are recognised by these phrases.
        if (message.Contains("network password is not correct", StringComparison.OrdinalIgnoreCase))
        {
            return (PushPreflightStatus.CredentialRejected, "SMB refused the password (error 86).");
        }

        if (ex is System.Net.Sockets.SocketException || message.Contains("No such host is known", StringComparison.OrdinalIgnoreCase))
        {
            return (PushPreflightStatus.Unreachable, "The name did not resolve. Try the IP address.");
        }

        if (message.Contains("network path was not found", StringComparison.OrdinalIgnoreCase))
        {
            return (PushPreflightStatus.FirewallOrService,
                "The admin share was not reachable (error 53). File and Printer Sharing must be allowed through the firewall, " +
                "and the administrative shares must not be disabled.");
        }

        if (message.Contains("network name cannot be found", StringComparison.OrdinalIgnoreCase))
        {
            return (PushPreflightStatus.FirewallOrService,
                "The administrative share c$ was not found on the target (error 67). It is disabled on some hardened builds " +
                "(AutoShareServer/AutoShareWks), in which case push deployment cannot be used against that machine.");
        }

        if (hr == unchecked((int)0x80041003) || message.Contains("WBEM_E_ACCESS_DENIED", StringComparison.OrdinalIgnoreCase))
        {
            return (PushPreflightStatus.AccessDenied,
                "WMI itself refused the call, so the account authenticated but lacks rights on the root\\cimv2 namespace.");
        }

        // Nothing matched, so the caller shows only the cleaned exception message.
        return (PushPreflightStatus.Failed, null);
    }

    /// <summary>
    /// Only these exit codes get an explanation. Any other code, or a missing one, yields null.
    /// </summary>
    private static string? DiagnoseMsi(int? exitCode) => exitCode switch
    {
        1618 => "Another installation is already in progress on the target (msiexec is single-instance). Retry once it finishes.",
        1603 => "A fatal installer error. The agent MSI needs no properties, so this is usually a local condition on the " +
                "target — check the installer log named in the detail.",
        1619 => "The installer package could not be opened, which normally means the copy was truncated.",
        1620 => "The installer package could not be read — usually a corrupted copy.",
        _ => null,
    };

    /// <summary>
    /// Codes not listed fall back to a pointer to the method's documentation, so the returned text
    /// is never empty.
    /// </summary>
    private static string DescribeCreateReturn(uint rc) => rc switch
    {
        2 => "access denied",
        3 => "insufficient privilege",
        8 => "unknown failure",
        9 => "path not found",
        21 => "invalid parameter",
        _ => "see Win32_Process.Create documentation",
    };

    /// <summary>
    /// Replaces line breaks with spaces, so "A\r\nB" becomes "A  B" and the message fits on one
    /// line.
    /// </summary>
    private static string Clean(string message) => message.Replace("\r", " ").Replace("\n", " ").Trim();

    // ---------------------------------------------------------------- SMB

    private sealed class SmbSession : IDisposable
    {
        private const int ResourceTypeDisk = 1;

        private readonly ILogger _logger;
        /// <summary>
        /// Set only after the connection succeeds, so Dispose never cancels a connection this
        /// session did not make.
        /// </summary>
        private bool _connected;

        [DllImport("mpr.dll", EntryPoint = "WNetAddConnection2", CharSet = CharSet.Unicode)]
        private static extern int WNetAddConnection2(NetResource netResource, string password, string username, int flags);

        [DllImport("mpr.dll", EntryPoint = "WNetCancelConnection2", CharSet = CharSet.Unicode)]
        private static extern int WNetCancelConnection2(string name, int flags, bool force);

        public string Root { get; }

        private SmbSession(string root, ILogger logger)
        {
            Root = root;
            _logger = logger;
        }

        public static SmbSession Connect(string host, AgentPushCredential credential, ILogger logger)
        {
            // Always the c$ share, so every path under Root is a path on the target's system
            // drive.
            string root = $@"\\{host}\c$";
            var session = new SmbSession(root, logger);

            // Drops any earlier session to the share before connecting with the given credential.
            WNetCancelConnection2(root, 0, true);
            // The remaining NetResource fields stay zero or null, and flags of 0 makes the
            // connection non-persistent.
            int result = WNetAddConnection2(new NetResource { dwType = ResourceTypeDisk, lpRemoteName = root }, credential.Password, credential.Username, 0);
            if (result != 0)
            {
                // A nonzero result becomes a Win32Exception carrying that code. Since the session
                // is never returned, no connection is left for anyone to dispose.
                throw new Win32Exception(result);
            }

            session._connected = true;
            return session;
        }

        public void Dispose()
        {
            // A session whose connect failed has nothing to drop.
            if (!_connected)
            {
                return;
            }

            try
            {
                WNetCancelConnection2(Root, 0, true);
            }
            catch (Exception exception)
            {
                _logger.LogDebug(exception, "Could not drop the SMB session to {Root}", Root);
            }
        }

        /// <summary>
        /// Sequential Unicode layout, so the fields line up with the native NETRESOURCE structure
        /// in this exact order. Being a class, it is passed to the native call by reference.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private sealed class NetResource
        {
            public int dwScope;
            public int dwType;
            public int dwDisplayType;
            public int dwUsage;
            public string? lpLocalName;
            public string? lpRemoteName;
            public string? lpComment;
            public string? lpProvider;
        }
    }
}
