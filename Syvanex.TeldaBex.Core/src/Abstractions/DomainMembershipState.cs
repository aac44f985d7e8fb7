namespace Syvanex.TeldaBex.Core.Abstractions;

/// <summary>
/// Current domain-join state of the host process.
/// </summary>
public sealed record DomainMembershipState(bool IsJoined, string? DomainName);
