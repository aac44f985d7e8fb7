/*
 * UserSpecified is the zero member, matching the column default 'UserSpecified'.
 */
namespace Syvanex.TeldaBex.Core.Models;

public enum SelfServiceSubjectMode
{
    UserSpecified,
    LockedToUser,
    DirectoryLocked
}
