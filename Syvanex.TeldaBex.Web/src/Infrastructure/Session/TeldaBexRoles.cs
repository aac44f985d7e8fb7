namespace Syvanex.TeldaBex.Web.Infrastructure.Session;

/// <summary>
/// Console roles as stored in AdminUser.Role and carried in the "role" claim.
/// </summary>
public static class TeldaBexRoles
{
    public const string Admin = "admins";
    public const string Approver = "approvers";
    public const string User = "users";
}
