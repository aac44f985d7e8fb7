/*
 * Compares the names a parsed CSR asks for with the attributes of the directory account it
 * resolved to, and throws EnrollmentValidationException at the first mismatch. Validate dispatches
 * on the identity's class. A user must have a UPN, and its UPN and email SANs must match the
 * account. A computer must have a dNSHostName; every subject CN and DNS SAN must equal it, and a
 * UPN SAN must equal its UPN. On both paths the only URI SAN allowed is the submitting device's
 * own URN, and every other SAN type is refused. All comparisons are ordinal and case-insensitive.
 */
using Org.BouncyCastle.Asn1.X509;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Services.Ad;

/// <summary>
/// Checks a CSR's name against the Active Directory account the template vouches for.
/// </summary>
/// <remarks>
/// Every value must be verified against directory data TeldaBex holds:
/// nothing trusts the request's own label for that name.
/// <list type="bullet">
///   <item><description><b>UPN</b> SANs must equal the account's <c>userPrincipalName</c>.</description></item>
///   <item>
///     <description>
///     <b>DNS</b> SANs and subject CNs on a machine certificate must equal its computer account's
///     <c>dNSHostName</c>; <b>email</b> SANs on a user certificate must equal its <c>mail</c> attribute.
///     A value the object does not carry in AD is refused, as is any other SAN type — a machine is not
///     issued IP or email, and a <b>user</b> certificate is not issued DNS or IP.
///     </description>
///   </item>
///   <item><description><b>URI</b> SANs: only the TeldaBex device identifier (see <see cref="DeviceUrn"/>).</description></item>
/// </list>
/// </remarks>
public static class AdLinkedNameCheck
{
    /// <summary>
    /// The URI SAN that identifies a TeldaBex device — <c>device:&lt;guid&gt;</c>.
    /// </summary>
    /// <returns>
    /// A URI SAN is honoured only when it equals this exactly and the submission names that device.
    /// </returns>
    public static string DeviceUrn(Guid deviceId) => $"device:{deviceId:D}";

    /// <summary>
    /// Validates <paramref name="csr"/> against <paramref name="identity"/> — the directory object
    /// the template vouches for. A user enrolment passes <paramref name="deviceId"/> as null (a user
    /// carries no device URI); a machine enrolment passes its device's id.
    /// </summary>
    /// <exception cref="EnrollmentValidationException">A name differs from, or is unavailable on, the directory object.</exception>
    public static void Validate(ParsedCsr csr, AdLinkedIdentity identity, Guid? deviceId)
    {
        // Null arguments raise ArgumentNullException rather than a validation refusal.
        ArgumentNullException.ThrowIfNull(csr);
        ArgumentNullException.ThrowIfNull(identity);

        switch (identity.Class)
        {
            case AdDirectoryObjectClass.User:
                ValidateUser(csr, identity, deviceId);
                break;
            case AdDirectoryObjectClass.Computer:
                ValidateComputer(csr, identity, deviceId);
                break;
            // Any class value other than User or Computer is refused, so no other kind of
            // directory object can name a certificate.
            default:
                throw new EnrollmentValidationException(
                    $"The Active Directory object {identity.Sid} is neither a user nor a computer account; " +
                    "an AD-linked template cannot name a certificate after it.");
        }
    }

    private static void ValidateUser(ParsedCsr csr, AdLinkedIdentity id, Guid? deviceId)
    {
        // The account must have a UPN even when the CSR carries no UPN SAN at all.
        if (string.IsNullOrWhiteSpace(id.UserPrincipalName))
        {
            throw new EnrollmentValidationException(
                $"The user account {id.Sid} has no userPrincipalName in Active Directory; set one to " +
                "issue from an AD-linked template.");
        }

        // Subject CNs are not checked on the user path; only SANs are compared, and an empty SAN
        // list passes.
        foreach (SubjectAlternativeName san in csr.SubjectAlternativeNames)
        {
            switch (san.Type)
            {
                case SanType.Upn:
                    RequireEqual(san, id.UserPrincipalName, "UPN", "the account's userPrincipalName");
                    break;
                case SanType.Rfc822Name:
                    // Mail is optional on the account, so an email SAN first gets its own message
                    // naming the missing attribute, before the equality check.
                    if (string.IsNullOrWhiteSpace(id.Mail))
                    {
                        throw new EnrollmentValidationException(
                            $"The request asks for email SAN '{san.Value}', but the user account " +
                            $"'{id.UserPrincipalName}' has no mail attribute in Active Directory. Remove the " +
                            "email SAN, or set the account's mail attribute.");
                    }

                    RequireEqual(san, id.Mail, "email", "the account's mail attribute");
                    break;
                // Both cases end in one refusal; Describe supplies "DNS" or "IP address" for the
                // message.
                case SanType.DnsName:
                case SanType.IpAddress:
                    throw Refused(san, "a user certificate from an AD-linked template cannot carry a " +
                                       $"{Describe(san.Type)} SAN");
                case SanType.Uri:
                    // User enrolments pass deviceId as null, so every URI SAN on a user
                    // certificate is refused here.
                    RequireDeviceUrn(san, deviceId);
                    break;
                default:
                    throw Refused(san, "this SAN type is not permitted on an AD-linked template");
            }
        }
    }

    private static void ValidateComputer(ParsedCsr csr, AdLinkedIdentity id, Guid? deviceId)
    {
        // The host name check comes first, so a computer without a dNSHostName is refused even
        // when the CSR has no CN or DNS SAN.
        if (string.IsNullOrWhiteSpace(id.DnsHostName))
        {
            throw new EnrollmentValidationException(
                $"The computer account {id.Sid} has no dNSHostName in Active Directory; an AD-linked " +
                "template names a machine certificate after it. Set the computer object's dNSHostName " +
                "(normally written when the machine joins the domain).");
        }

        // Every CN is checked, not just the first: the subject "CN=host.corp.local, CN=other"
        // fails on "other". A subject with no CN passes this loop.
        foreach (string cn in ReadCommonNames(csr.SubjectDn))
        {
            if (!string.Equals(cn, id.DnsHostName, StringComparison.OrdinalIgnoreCase))
            {
                throw new EnrollmentValidationException(
                    $"The request's subject CN '{cn}' does not match this computer's dNSHostName in " +
                    $"Active Directory; it must be '{id.DnsHostName}'.");
            }
        }

        foreach (SubjectAlternativeName san in csr.SubjectAlternativeNames)
        {
            switch (san.Type)
            {
                case SanType.DnsName:
                    RequireEqual(san, id.DnsHostName, "DNS", "the computer's dNSHostName");
                    break;
                case SanType.Upn:
                {
                    // Computer accounts need not have a UPN, so a UPN SAN is allowed only when the
                    // directory holds one and the SAN matches it.
                    if (string.IsNullOrWhiteSpace(id.UserPrincipalName))
                    {
                        throw new EnrollmentValidationException(
                            $"The request asks for UPN SAN '{san.Value}', but the computer account " +
                            $"'{id.DnsHostName}' has no userPrincipalName in Active Directory. Remove the " +
                            "UPN SAN, or set the computer object's userPrincipalName.");
                    }

                    RequireEqual(san, id.UserPrincipalName, "UPN", "the computer's userPrincipalName");
                    break;
                }
                case SanType.IpAddress:
                case SanType.Rfc822Name:
                    throw Refused(san, "a machine certificate from an AD-linked template cannot carry a " +
                                       $"{Describe(san.Type)} SAN");
                case SanType.Uri:
                    RequireDeviceUrn(san, deviceId);
                    break;
                default:
                    throw Refused(san, "this SAN type is not permitted on an AD-linked template");
            }
        }
    }

    /// <summary>
    /// The one URI SAN an AD-linked template honours: the TeldaBex device identifier, and only on its
    /// own certificate. Any other URI — including another host's identifier, or a non-TeldaBex scheme
    /// on the same template — is refused.
    /// </summary>
    private static void RequireDeviceUrn(SubjectAlternativeName san, Guid? deviceId)
    {
        // The SAN is accepted only when deviceId is set and non-empty and the value equals
        // "device:" plus the GUID in hyphenated D format. Letter case is ignored, but braces or a
        // GUID without hyphens do not match.
        if (deviceId is { } id && id != Guid.Empty
            && string.Equals(san.Value, DeviceUrn(id), StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The hint naming the allowed URN is added only when there is a device to name; otherwise
        // the message ends at the refusal.
        string expected = deviceId is { } d && d != Guid.Empty
            ? $"; the only URI allowed is this device's own identifier, '{DeviceUrn(d)}'."
            : ".";

        throw new EnrollmentValidationException(
            $"The request's URI SAN '{san.Value}' is not permitted on an AD-linked template" + expected);
    }

    private static void RequireEqual(
        SubjectAlternativeName san, string expected, string kind, string what)
    {
        // The comparison is ordinal and case-insensitive, with no trimming: "HOST.corp.local"
        // matches "host.corp.local", but a trailing space or a trailing dot does not.
        if (!string.Equals(san.Value, expected, StringComparison.OrdinalIgnoreCase))
        {
            throw new EnrollmentValidationException(
                $"The request's {kind} SAN '{san.Value}' does not match Active Directory; it must be " +
                $"'{expected}' ({what}).");
        }
    }

    /// <summary>
    /// This returns the exception instead of throwing it, so callers write "throw Refused(...)" and
    /// each switch arm visibly ends.
    /// </summary>
    private static EnrollmentValidationException Refused(SubjectAlternativeName san, string why)
        => new($"The request's {Describe(san.Type)} SAN '{san.Value}' is not permitted: {why}.");

    /// <summary>
    /// SanType values not listed here fall back to the enum member's name.
    /// </summary>
    private static string Describe(SanType type) => type switch
    {
        SanType.DnsName => "DNS",
        SanType.IpAddress => "IP address",
        SanType.Uri => "URI",
        SanType.Upn => "UPN",
        SanType.Rfc822Name => "email",
        _ => type.ToString(),
    };

    /// <summary>
    /// Every <c>CN</c> attribute in the request's subject. An AD-linked template checks each one — the
    /// name does not have to be among them, but when present it must match AD.
    /// </summary>
    private static IReadOnlyList<string> ReadCommonNames(string subjectDn)
    {
        // A blank subject yields no CNs, so the CN loop in ValidateComputer passes trivially.
        if (string.IsNullOrWhiteSpace(subjectDn))
        {
            return [];
        }

        try
        {
            // BouncyCastle's X509Name parses the string form, and GetValueList returns every CN
            // value in order; each value is trimmed before comparison.
            return new X509Name(subjectDn)
                .GetValueList(X509Name.CN)
                .Cast<string>()
                .Select(v => v.Trim())
                .ToList();
        }
        catch (Exception ex)
        {
            // A subject that cannot be parsed is refused rather than skipped; skipping it would
            // let CNs through unchecked.
            throw new EnrollmentValidationException(
                $"The request's subject '{subjectDn}' could not be read ({ex.Message}); an AD-linked " +
                "template must be able to check it against Active Directory.");
        }
    }
}
