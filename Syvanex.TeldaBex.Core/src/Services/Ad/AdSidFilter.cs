/*
 * Turns a SID string into an LDAP filter value. It parses the string with SecurityIdentifier and
 * escapes every byte of the binary form as a backslash followed by two uppercase hex digits. A
 * string that cannot be parsed becomes an ArgumentException, with the parse error as its inner
 * exception.
 */
using System.Security.Principal;
using System.Text;

namespace Syvanex.TeldaBex.Core.Services.Ad;

/// <summary>
/// Formats the RFC 4515 escaped-octet form of a SID, for embedding in an
/// LDAP search filter as an attribute VALUE.
/// </summary>
public static class AdSidFilter
{
    public static string Build(string sid)
    {
        SecurityIdentifier id;
        try
        {
            id = new SecurityIdentifier(sid);
        }
        catch (Exception ex)
        {
            throw new ArgumentException($"'{sid}' is not a valid security identifier.", nameof(sid), ex);
        }

        byte[] form = new byte[id.BinaryLength];
        id.GetBinaryForm(form, 0);

        // Two hex digits per octet, as RFC 4515 requires.
        var sb = new StringBuilder(form.Length * 3);
        foreach (byte b in form)
            sb.Append('\\').Append(b.ToString("X2"));
        return sb.ToString();
    }
}
