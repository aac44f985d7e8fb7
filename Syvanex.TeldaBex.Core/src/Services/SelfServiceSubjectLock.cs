/*
 * Rejects a certificate request unless every identity it names belongs to the caller's account.
 * Validate parses the subject DN once through ReadSubject. It then checks each subject CN and each
 * UPN SAN against the account identity, and each subject email and email SAN against the account
 * email through RequireEmail. Every comparison goes through Same. The checks run in that order and
 * stop at the first mismatch, which is thrown as an EnrollmentValidationException; success returns
 * nothing.
 */
using Org.BouncyCastle.Asn1.X509;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Services;

/// <summary>
/// Validation for a per-user "<b>subject lock</b>": a template trait that lets a self-service
/// enrollment pin the application so the user's <em>identity</em> on the certificate comes from
/// their <b>signed-in account</b> instead of the browser.
/// </summary>
/// <remarks>
/// The enrollment form is still self-service, but with the lock on:
/// <list type="bullet">
///   <item><description>the certificate's <b>subject Common Name</b> must be the user's account
///   identity, never a typed name, so the user can't squat on someone else's name; and</description></item>
///   <item><description>the <b>email</b>, meaning the request's subject <c>emailAddress</c> <em>and</em> any
///   email SAN, must be the user's <b>single email address</b>, taken from their account rather than
///   typed into the web form.</description></item>
/// </list>
/// <para>
/// Any SAN other than a UPN or an email cannot be satisfied for a self-service user and is rejected.
/// </para>
/// <para>
/// The first mismatch found is reported as an <see cref="EnrollmentValidationException"/>.
/// </para>
/// </remarks>
public static class SelfServiceSubjectLock
{
    /// <summary>
    /// Metadata key under which the way the template locked the certificate to the account is recorded.
    /// </summary>
    public const string MetadataModeKey = "selfServiceSubjectMode";

    /// <summary>The locked account email recorded in the subject-lock provenance metadata.</summary>
    public const string MetadataEmailKey = "lockedEmail";

    /// <summary>
    /// Validates <paramref name="csr"/>'s identity against the caller's <paramref name="identity"/>
    /// (account UPN) and <paramref name="email"/> (account email).
    /// </summary>
    /// <exception cref="EnrollmentValidationException">
    /// The identity name or email the template locks to is missing, or the request deviates from it.
    /// </exception>
    public static void Validate(ParsedCsr csr, string? identity, string? email)
    {
        ArgumentNullException.ThrowIfNull(csr);

        // The identity is required up front even when the request names no CN or UPN, so a call
        // without an identity always fails; a whitespace-only identity counts as missing.
        if (string.IsNullOrWhiteSpace(identity))
        {
            throw new EnrollmentValidationException(
                "This template locks the certificate to the signed-in account, but no account identity " +
                "is available.");
        }

        (IReadOnlyList<string> cns, IReadOnlyList<string> emailAddresses) = ReadSubject(csr.SubjectDn);

        // 1. The subject CN is the account identity — a repeated CN attribute must not smuggle in a
        //    second, different name.
        foreach (string cn in cns)
        {
            // Same ignores case, so a CN of "USER1" passes against an identity of "user1".
            if (!Same(cn, identity))
            {
                throw new EnrollmentValidationException(
                    $"This template only issues certificates for your own account: the request's subject CN " +
                    $"'{cn}' must be '{identity}'.");
            }
        }

        // 2. The subject email, likewise against the account's single email.
        foreach (string subjectEmail in emailAddresses)
        {
            // The account email is only demanded when the request carries an email, so a request
            // with no subject email and no email SAN passes even when the account has none.
            RequireEmail(subjectEmail, email, "subject email");
        }

        // 3. Every SAN must also be the account: the UPN against the identity, the email against the
        //    account email. Any other SAN type cannot be satisfied for a self-service user.
        foreach (SubjectAlternativeName san in csr.SubjectAlternativeNames)
        {
            // Any SanType not handled by the two cases below reaches default and is refused.
            switch (san.Type)
            {
                case SanType.Upn:
                    if (!Same(san.Value, identity))
                    {
                        throw new EnrollmentValidationException(
                            $"This template only issues certificates for your own account: the request's UPN " +
                            $"SAN '{san.Value}' must be '{identity}'.");
                    }
                    break;

                case SanType.Rfc822Name:
                    RequireEmail(san.Value, email, "email SAN");
                    break;

                default:
                    throw new EnrollmentValidationException(
                        $"This template only issues certificates for your own account, so the request cannot " +
                        $"carry the {san.Type} SAN '{san.Value}'.");
            }
        }
    }

    /// <summary>Requires <paramref name="requested"/> to be the account's email address.</summary>
    private static void RequireEmail(string requested, string? accountEmail, string what)
    {
        if (string.IsNullOrWhiteSpace(accountEmail))
        {
            throw new EnrollmentValidationException(
                $"The request asks for {what} '{requested}', but your account has no email address recorded. " +
                "Remove it, or ask an administrator to set your email.");
        }

        if (!Same(requested, accountEmail))
        {
            throw new EnrollmentValidationException(
                $"This template only issues certificates for your own account: the request's {what} " +
                $"'{requested}' must be '{accountEmail}'.");
        }
    }

    /// <summary>
    /// An ordinal ignore-case comparison uses no culture rules, so the result doesn't depend on the
    /// server's locale.
    /// </summary>
    private static bool Same(string a, string b) =>
        string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>Reads the request's subject CN and emailAddress attributes (each possibly repeated).</summary>
    private static (IReadOnlyList<string> Cns, IReadOnlyList<string> EmailAddresses) ReadSubject(string subjectDn)
    {
        // A blank subject yields no CNs or emails, so steps 1 and 2 check nothing and only the
        // SANs are validated.
        if (string.IsNullOrWhiteSpace(subjectDn))
        {
            return ([], []);
        }

        try
        {
            // GetValueList returns every value of the attribute, which is how repeated CN and
            // emailAddress attributes all reach the loops in Validate.
            X509Name name = new(subjectDn);
            return (name.GetValueList(X509Name.CN).ToList(), name.GetValueList(X509Name.EmailAddress).ToList());
        }
        catch (Exception ex)
        {
            // Any parse failure becomes a validation error that carries the parser's message, so a
            // DN that can't be read stops the enrollment instead of skipping the checks.
            throw new EnrollmentValidationException(
                $"The request's subject '{subjectDn}' could not be read ({ex.Message}), so it cannot be checked " +
                "against your account.");
        }
    }
}
