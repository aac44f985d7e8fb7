/*
 * The forwarded-header settings DynamicForwardedHeadersMiddleware rebuilds from when Version
 * changes; ForwardedHeadersProvider implements it.
 */
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Web.Infrastructure;

/// <summary>Current forwarded-header configuration, replaceable at run time.</summary>
public interface IForwardedHeadersProvider
{
    ForwardedHeadersSettings Current { get; }
    int Version { get; }
    Task RefreshAsync(CancellationToken ct = default);
}
