/*
 * Takes a PEM bundle of CA certificates, parses it into a collection, and hands each certificate
 * to the supplied store one at a time. Each outcome is logged: newly installed at information
 * level, already present at debug level, failure as a warning. Parse and install errors are caught
 * and never leave the method.
 */
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;
using Syvanex.TeldaBex.Agent.Core.Deployment;

namespace Syvanex.TeldaBex.Agent.Core.Workers;

/// <summary>
/// Installs the server's public CA into the host machine trust
/// store. Every agent->server HTTPS call (status report, CSR polling,
/// credential polling, OCSP fetch) hangs off the same trust anchors as
/// the agent's own client certificate chain. Without this, agents whose
/// own certs chain to the server's self-signed CA fail TLS handshake
/// at <c>RemoteCertificateValidationCallback</c> with
/// "the remote certificate is invalid according to the validation
/// procedure" - even though the agent presented a valid certificate and
/// the server-side callback would otherwise accept it.
///
/// The install is idempotent: <see cref="ICertificateStore.InstallCaCertificate"/>
/// returns false if an equal cert is already present, so steady-state
/// hosts don't write to the store every poll cycle.
/// </summary>
internal static class AgentCaTrust
{
	/// <summary>
	/// Parses the PEM bundle the server returned in
	/// <c>AgentIdentityActivationResponse.AdCache.CaPem</c> and
	/// installs each cert into the platform's LocalMachine trust store.
	/// A bundle with multiple certs is supported - the activation
	/// response sometimes carries intermediates as well as the root.
	///
	/// <para>No-ops when:
	/// <list type="bullet">
	///   <item><description><paramref name="caPemBundle"/> is null/empty</description></item>
	///   <item><description>The bundle parses to zero certificates</description></item>
	///   <item><description>Every cert is already in the trust store (no churn on repeated activations)</description></item>
	/// </list>
	/// </para>
	/// </summary>
	public static void InstallBundle(
		ICertificateStore store,
		string? caPemBundle,
		ILogger logger)
	{
		// Whitespace-only input also returns here, and it does so silently, with no log entry.
		if (string.IsNullOrWhiteSpace(caPemBundle))
		{
			return;
		}

		X509Certificate2Collection parsed = new();
		try
		{
			// A malformed certificate block throws here. Because the catch returns, no certificate
			// from the bundle is installed, even ones that came before the bad block.
			parsed.ImportFromPem(caPemBundle.AsSpan());
		}
		catch (Exception ex)
		{
			logger.LogWarning(
				ex,
				"Failed to parse Agent Identity CA trust bundle.");
			return;
		}

		// Text that holds no certificate block parses without error but yields zero items, so it
		// also returns without logging.
		if (parsed.Count == 0)
		{
			return;
		}

		// Each certificate is handled on its own. If the second of three fails, the first and
		// third are still installed, and only the second is logged as a warning.
		foreach (X509Certificate2 cert in parsed)
		{
			try
			{
				bool installed = store.InstallCaCertificate(cert, true);
				if (installed)
				{
					logger.LogInformation(
						"Installed the Agent Identity CA (thumbprint={Thumbprint}) into the machine trust store.",
						cert.Thumbprint);
				}
				else
				{
					logger.LogDebug(
						"Agent Identity CA (thumbprint={Thumbprint}) already in the machine trust store.",
						cert.Thumbprint);
				}
			}
			catch (Exception ex)
			{
				// Never fatal: an unwritable trust store would otherwise
				// take down the whole agent. The handshake will still
				// fail with a different error, but that's truer to the
				// cause than faulting the activation flow.
				logger.LogWarning(
					ex,
					"Failed to install Agent Identity CA (thumbprint={Thumbprint}) into the machine trust store. Agent->server TLS may fail once a client cert is presented.",
					cert.Thumbprint);
			}
			finally
			{
				// This disposes each certificate whether the install succeeded or threw. Anything
				// that keeps this object after the call would be holding a disposed certificate.
				cert.Dispose();
			}
		}
	}
}
