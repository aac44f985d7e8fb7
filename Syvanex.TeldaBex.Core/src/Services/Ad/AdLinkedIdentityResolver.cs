/*
 * Finds the directory account an AD-linked enrolment speaks for and confirms that it exists, has
 * the expected class and is enabled, returning it as an AdLinkedIdentity. ResolveAsync runs at
 * submission: it requires the agent protocol and loads the template's domain. It then takes the
 * SID either from the Kerberos-authenticated user on the submission or from a device record that
 * the agent's certificate is tied to, and looks that SID up. EnsureStillValidAsync repeats the
 * domain load and the same three directory checks at approval, using a SID and class the caller
 * supplies. Both turn every refusal, including an unreachable directory, into
 * EnrollmentValidationException, while cancellation passes through unchanged.
 */
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Services.Ad;

/// <summary>
/// Resolves the Active Directory account an AD-linked template vouches for.
/// </summary>
public sealed class AdLinkedIdentityResolver
{
    /// <summary>
    /// The class keeps no state beyond these three injected collaborators.
    /// </summary>
    private readonly IAdDomainRepository _domains;
    private readonly IAdLookupService _ad;
    private readonly IDeviceRepository _devices;

    public AdLinkedIdentityResolver(
        IAdDomainRepository domains, IAdLookupService ad, IDeviceRepository devices)
    {
        _domains = domains;
        _ad = ad;
        _devices = devices;
    }

    /// <summary>True when the template name-checks against Active Directory.</summary>
    public static bool IsAdLinked(CertificateTemplate template)
        => template.ValidationAdDomainId is { } d && d != Guid.Empty;

    /// <summary>
    /// True when the submission is a user's own request rather than a machine's.
    /// </summary>
    public static bool IsUserEnrollment(EnrollmentSubmission submission)
        => !string.IsNullOrWhiteSpace(submission.AuthenticatedUserSid)
           || submission.Metadata.ContainsKey("upn");

    /// <summary>
    /// Resolves and verifies the account an AD-linked request vouches for.
    /// </summary>
    /// <exception cref="EnrollmentValidationException">
    /// Anything wrong with the request or the directory's answer.
    /// </exception>
    /// <exception cref="InvalidOperationException">The template is not AD-linked.</exception>
    public async Task<AdLinkedIdentity> ResolveAsync(
        CertificateTemplate template, EnrollmentSubmission submission, CancellationToken ct = default)
    {
        // This check comes first because every later step relies on ValidationAdDomainId being
        // set, including the .Value read in the domain lookup below.
        if (!IsAdLinked(template))
        {
            throw new InvalidOperationException(
                $"Template '{template.Name}' is not linked to Active Directory.");
        }

        // Only agent submissions go on to the Kerberos SID and device-proof checks, so any other
        // protocol is refused before any repository or directory call.
        if (submission.Protocol != EnrollmentProtocol.Agent)
        {
            throw new EnrollmentValidationException(
                $"Template '{template.Name}' is linked to Active Directory and issues only to Syvanex TeldaBex " +
                "agents, which prove their identity with Kerberos. Use a template that is not linked to " +
                "Active Directory for this enrolment method.");
        }

        // A deleted domain is a refusal of the request, not an InvalidOperationException, because
        // the template still counts as AD-linked.
        if (await _domains.GetByIdAsync(template.ValidationAdDomainId!.Value, ct) is not { } domain)
        {
            throw new EnrollmentValidationException(
                $"Template '{template.Name}' is linked to an Active Directory domain that no longer " +
                "exists. Re-link the template to a configured domain, or clear its AD linkage.");
        }

        // Exactly one branch below sets these three: the SID to look up, a label for messages, and
        // the object class the directory must report.
        string sid;
        string who;
        AdDirectoryObjectClass expected;

        // A submission counts as a user enrolment when it has a user SID or merely a "upn"
        // metadata key. In the second case it lands here with no SID and is refused, so a upn
        // label alone never falls through to the device path.
        if (IsUserEnrollment(submission))
        {
            // Requesters without Kerberos proof are refused rather than falling back to device identity.
            if (string.IsNullOrWhiteSpace(submission.AuthenticatedUserSid))
            {
                throw new EnrollmentValidationException(
                    $"Template '{template.Name}' requires the user to be authenticated with Kerberos, and " +
                    "this request carried no Kerberos proof. Sign in with a domain account on a " +
                    "domain-joined machine; local accounts cannot use Active Directory-linked templates.");
            }

            sid = submission.AuthenticatedUserSid;
            // When no account name came with the Kerberos proof, messages use the SID instead.
            who = submission.AuthenticatedUserAccount ?? sid;
            expected = AdDirectoryObjectClass.User;
        }
        else
        {
            // Machine path: the device id must be present and non-empty, and the agent's
            // certificate must be tied to that device record, before the record's SID is used.
            if (submission.DeviceId is not { } deviceId || deviceId == Guid.Empty)
            {
                throw new EnrollmentValidationException(
                    $"Template '{template.Name}' is linked to Active Directory, and a machine enrolment " +
                    "must identify its device. Upgrade the agent.");
            }

            if (!submission.DeviceOwnershipProvenByCertificate)
            {
                throw new EnrollmentValidationException(
                    $"Template '{template.Name}' is linked to Active Directory, but this agent's identity " +
                    "certificate is not linked to its device record (an older certificate matched by " +
                    "name only). The agent's next mTLS re-key fixes this; to force it, restart the agent " +
                    "service.");
            }

            if (await _devices.GetByIdAsync(deviceId, ct) is not { } device)
            {
                throw new EnrollmentValidationException($"Device '{deviceId}' is not registered.");
            }

            // The stored SID is used only when the device record says it was authenticated; a
            // Claimed device, or any device with a blank SID, is refused.
            if (device.IdentityAssurance != IdentityAssurance.Authenticated
                || string.IsNullOrWhiteSpace(device.AdSecurityIdentifier))
            {
                throw new EnrollmentValidationException(
                    $"Template '{template.Name}' is linked to Active Directory, and device '{device.Fqdn}' " +
                    "was not authenticated with Kerberos when it enrolled (identity assurance: Claimed). " +
                    "Join the machine to the domain; its next agent re-key authenticates it. Workgroup " +
                    "machines must use a template that is not linked to Active Directory.");
            }

            sid = device.AdSecurityIdentifier;
            who = device.Fqdn;
            expected = AdDirectoryObjectClass.Computer;
        }

        AdDirectoryObject? obj;
        try
        {
            // The catch filter lets OperationCanceledException propagate, while any other lookup
            // failure becomes a validation error whose message says the request will be retried.
            obj = await _ad.LookupBySidAsync(domain, sid, null, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            throw new EnrollmentValidationException(
                $"Could not reach Active Directory domain '{domain.Name}' to verify '{who}': {ex.Message}. " +
                "The request will be retried.");
        }

        if (obj is null)
        {
            throw new EnrollmentValidationException(
                $"'{who}' ({sid}) was not found in Active Directory domain '{domain.Name}'.");
        }

        // The class check stops a SID of the wrong kind from passing, for example a device record
        // whose SID belongs to a user account.
        if (obj.Class != expected)
        {
            throw new EnrollmentValidationException(
                $"'{who}' ({sid}) is not a {(expected == AdDirectoryObjectClass.User ? "user" : "computer")} " +
                $"account in domain '{domain.Name}'.");
        }

        // Existence and class are checked before Enabled, so the message names the most basic
        // problem first.
        if (!obj.Enabled)
        {
            throw new EnrollmentValidationException(
                $"The Active Directory account for '{who}' is disabled in domain '{domain.Name}'.");
        }

        // The identity carries the UPN, DNS host name and mail values straight from the directory;
        // AdLinkedNameCheck.Validate compares the CSR's names against these.
        return ToIdentity(obj, domain);
    }

    /// <summary>
    /// Re-runs the AD checks a stored request was parked on, against the directory as it is now.
    /// </summary>
    /// <exception cref="InvalidOperationException">The template is not AD-linked.</exception>
    /// <exception cref="EnrollmentValidationException">
    /// The account has gone or is no longer enabled since the request was made.
    /// </exception>
    /// <remarks>
    /// Failing to reach the directory also refuses, rather than issuing on the strength of a check that
    /// could not be made.
    /// </remarks>
    public async Task<AdLinkedIdentity> EnsureStillValidAsync(
        CertificateTemplate template, string sid, AdDirectoryObjectClass expected,
        CancellationToken ct = default)
    {
        // Unlike ResolveAsync, no protocol or device checks run here; the caller supplies the SID
        // and expected class.
        if (!IsAdLinked(template))
        {
            throw new InvalidOperationException(
                $"Template '{template.Name}' is not linked to Active Directory.");
        }

        // A blank SID is refused here rather than passed to the directory lookup.
        if (string.IsNullOrWhiteSpace(sid))
        {
            throw new EnrollmentValidationException(
                $"Template '{template.Name}' is linked to Active Directory; this request carries no " +
                "authenticated directory identity.");
        }

        if (await _domains.GetByIdAsync(template.ValidationAdDomainId!.Value, ct) is not { } domain)
        {
            throw new EnrollmentValidationException(
                $"Template '{template.Name}' is linked to an Active Directory domain that no longer " +
                "exists. Re-link the template to a configured domain, or clear its AD linkage.");
        }

        AdDirectoryObject? obj;
        try
        {
            // Failures are filtered as at submission, but this message tells the approver to try
            // again rather than saying the request will be retried.
            obj = await _ad.LookupBySidAsync(domain, sid, null, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            throw new EnrollmentValidationException(
                $"Could not reach Active Directory domain '{domain.Name}' to re-verify {sid} before " +
                $"issuance: {ex.Message}. Try approving again once the directory is reachable.");
        }

        if (obj is null)
        {
            throw new EnrollmentValidationException(
                $"{sid} is no longer present in Active Directory domain '{domain.Name}'; the request " +
                "cannot be issued.");
        }

        if (obj.Class != expected)
        {
            throw new EnrollmentValidationException(
                $"{sid} is no longer a {(expected == AdDirectoryObjectClass.User ? "user" : "computer")} " +
                $"account in domain '{domain.Name}'; the request cannot be issued.");
        }

        if (!obj.Enabled)
        {
            throw new EnrollmentValidationException(
                $"The Active Directory account {sid} has been disabled in domain '{domain.Name}' since " +
                "the request was made; the request cannot be issued.");
        }

        return ToIdentity(obj, domain);
    }

    /// <summary>
    /// Only directory values and the domain's name go into the identity; nothing from the
    /// submission reaches it.
    /// </summary>
    private static AdLinkedIdentity ToIdentity(AdDirectoryObject obj, AdDomain domain)
        => new(
            obj.Sid, obj.UserPrincipalName, obj.Class, domain.Name,
            obj.DnsHostName, obj.Mail);
}
