/*
 * Scopes combine bitwise; ReadOnly | Enroll equals 3.
 */
namespace Syvanex.TeldaBex.Core.Models;

[Flags]
public enum ApiKeyScope
{
    ReadOnly = 1 << 0,
    Enroll = 1 << 1
}
