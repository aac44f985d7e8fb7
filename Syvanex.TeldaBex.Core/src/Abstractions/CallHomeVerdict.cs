namespace Syvanex.TeldaBex.Core.Abstractions;

/// <summary>
/// The licence server's verdict on this install. The aliases are the names the server-facing
/// code uses: Valid/Accepted for Active, Unchanged for None, Grace for Overdue (the grace window has
/// lapsed) and NoLicense for NotActivated.
/// </summary>
public enum CallHomeVerdict
{
    None, Active, Revoked, Suspended, Overdue, NotActivated,
    Valid = Active, Accepted = Active, Unchanged = None, Grace = Overdue, NoLicense = NotActivated
}
