/*
 * Who is on the other end of a relay connection: a label for logs and per-user bookkeeping (for
 * example "uid 501") and the user's UPN when it could be resolved.
 */
namespace Syvanex.TeldaBex.Agent.Core.UserAgent.Relay;

public sealed record RelayPeerIdentity(string Label, string? Upn);
