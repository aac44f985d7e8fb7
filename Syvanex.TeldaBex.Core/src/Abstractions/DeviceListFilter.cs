using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Abstractions;

/// <summary>
/// Filters and paging for device list queries.
/// </summary>
public sealed record DeviceListFilter(
    int Page,
    int PageSize,
    string? Search = null,
    Guid? GroupId = null,
    AgentStatus? Status = null,
    string? Platform = null,
    string? AgentVersion = null,
    /// <summary>
    /// When true, restrict to devices with `GroupId == null`.
    /// </summary>
    bool UngroupedOnly = false);
