namespace Syvanex.TeldaBex.Core.Abstractions;

/// <summary>
/// OS trust-store hook for a CA transition. When a CA renews (or promotes/demotes to)
/// the system default, the server machine's own trust store must be refreshed
/// immediately so server-side cert validation — LDAPS, PIV same-host, NPS PEAP,
/// chain-building UI — works the moment the new root is in place, rather than
/// waiting for the next agent check-in.
///
/// Resolution: Linux runs a shell script from /etc/teldabex/trust.conf; Windows
/// imports into the LocalMachine Root/CA store via X509Store; anything else is a
/// logged no-op (the agent will catch up on its next heart-beat). An install
/// failure is recorded but never blocks the transition itself — the platform
/// surfaces a sync warning the operator can re-drive.
/// </summary>
public interface ICaTrustStore
{
    /// <summary>
    /// Install the given PEM certificate into the OS trust store.
    /// Root CAs go in the system anchor store; Intermediates go in the non-anchor
    /// or intermediate store (falls back to anchor if the script doesn't support
    /// the distinction, or a platform that doesn't have one falls back too).
    /// Idempotent: installing the same cert twice is a no-op.
    /// </summary>
    bool Install(string certificatePem, bool isRoot);

    /// <summary>
    /// Remove the given cert from the OS trust store. Used when a CA is superseded
    /// or archived and should no longer be anchored. A no-op if not present.
    /// </summary>
    bool Remove(string certificatePem);
}
