using System.Runtime.Versioning;

using Syvanex.TeldaBex.Agent.Core.Platform;
using Syvanex.TeldaBex.Agent.Mac.Hardware;

namespace Syvanex.TeldaBex.Agent.Mac.Kerberos;

/// <summary>
/// Obtains a Kerberos machine ticket for an Active Directory-bound Mac with <c>kinit</c>. It tries
/// the machine keytab at <c>/etc/krb5.keytab</c> first and then the System keychain. Without a
/// ticket the device enrols with the enrolment token alone and is recorded as <c>Claimed</c>, not
/// <c>Authenticated</c>.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class MacMachineKerberos : IMachineKerberos
{
    /// <summary>The machine keytab that is tried first.</summary>
    internal const string SystemKeytabPath = "/etc/krb5.keytab";

    private readonly MacHardwareInfoProvider _hardware;
    private readonly IProcessRunner _runner;
    private readonly ILogger<MacMachineKerberos> _logger;

    public MacMachineKerberos(MacHardwareInfoProvider hardware, IProcessRunner runner, ILogger<MacMachineKerberos> logger)
    {
        _hardware = hardware;
        _runner = runner;
        _logger = logger;
    }

    public async Task<bool> PrepareAsync(CancellationToken ct = default)
    {
        string? account = _hardware.MachineAccountName;
        string? domain = _hardware.Domain;

        if (string.IsNullOrWhiteSpace(account) || string.IsNullOrWhiteSpace(domain))
        {
            _logger.LogDebug("This Mac is not bound to Active Directory; bootstrapping with the enrolment token alone.");
            return false;
        }

        string principal = $"{account}@{domain.ToUpperInvariant()}";

        (bool got, bool givenUp, string fromKeytab) = await TryKinitAsync(principal, ["-t", SystemKeytabPath, principal], ct);
        if (got)
        {
            _logger.LogInformation("Obtained a Kerberos machine ticket as {Principal}.", principal);
            return true;
        }

        if (givenUp)
        {
            return false; // timed out or cancelled: there is no point in trying again the same way
        }

        _logger.LogDebug("kinit from {Keytab} did not yield a ticket for {Principal} ({Err}); trying the System keychain.",
            SystemKeytabPath, principal, fromKeytab);

        (bool gotFromKeychain, bool givenUpOnKeychain, string fromKeychain) = await TryKinitAsync(principal, ["--keychain", principal], ct);
        if (gotFromKeychain)
        {
            _logger.LogInformation("Obtained a Kerberos machine ticket as {Principal}.", principal);
            return true;
        }

        if (givenUpOnKeychain)
        {
            return false;
        }

        _logger.LogWarning(
            "Could not obtain a machine ticket for {Principal} from the system keytab ({Keytab}: {KeytabErr}) " +
            "or the System keychain ({KeychainErr}). Continuing with the enrolment token alone — this device will " +
            "be recorded as Claimed, not Authenticated.",
            principal, SystemKeytabPath, fromKeytab, fromKeychain);
        return false;
    }

    /// <summary>
    /// How long one <c>kinit</c> is allowed to run.
    /// </summary>
    private static readonly TimeSpan KinitTimeout = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Returns <c>(true, _, _)</c> on a ticket; <c>(false, true, _)</c> when <c>kinit</c> timed out
    /// or was cancelled, so a second source is only going to wait out the same timeout again; and
    /// <c>(false, false, detail)</c> when this source simply did not have one.
    /// </summary>
    private async Task<(bool Got, bool GivenUp, string Detail)> TryKinitAsync(string principal, string[] args, CancellationToken ct)
    {
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(KinitTimeout);

        ProcessResult result;
        try
        {
            result = await _runner.RunAsync("/usr/bin/kinit", args, string.Empty, deadline.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only the local budget ran out, not the caller's own cancellation.
            _logger.LogWarning(
                "kinit for {Principal} did not complete within {Seconds}s — the KDC is most likely " +
                "unreachable. Continuing with the enrolment token alone.",
                principal, KinitTimeout.TotalSeconds);
            return (false, true, "timed out");
        }
        catch (OperationCanceledException)
        {
            return (false, true, "cancelled");
        }

        if (result.Success)
        {
            return (true, false, string.Empty);
        }

        string detail = result.StdErr.Trim();
        if (detail.Length == 0)
        {
            detail = result.StdOut.Trim();
        }

        if (detail.Length == 0)
        {
            detail = $"exit {result.ExitCode}";
        }

        return (false, false, detail);
    }
}
