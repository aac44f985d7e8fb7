/*
 * Four mapping modes; Manual is the zero member, so a default value is Manual.
 */
namespace Syvanex.TeldaBex.Core.Models;

public enum SubjectMappingMode
{
    Manual,
    Upn,
    Fqdn,
    Custom
}
