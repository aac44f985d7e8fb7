/*
 * Off is the zero member, matching the column default 'Off'; None and Disabled name the same value.
 */
namespace Syvanex.TeldaBex.Core.Models;

public enum ScepAdProvisioningMode
{
    Off,
    LookupOnly,
    LookupByUpn,
    Create,
    Prestage,
    None = Off,
    Disabled = Off
}
