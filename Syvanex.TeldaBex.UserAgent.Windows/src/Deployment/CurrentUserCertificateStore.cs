/*
 * Installs, finds and removes the user's issued certificates in the CurrentUser personal store,
 * and adds chain certificates to the CurrentUser intermediate or root store. Each call opens and
 * disposes its own X509Store, so no store handle is kept between calls. Leaf lookups pass
 * thumbprints through Normalize, while chain lookups use the certificate's own Thumbprint. The
 * LocalMachine root check is a delegate: the public constructor supplies IsInLocalMachineRoot, and
 * the internal one accepts any other.
 */
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;
using Syvanex.TeldaBex.Agent.Core.Crypto;
using Syvanex.TeldaBex.Agent.Core.Deployment;

namespace Syvanex.TeldaBex.UserAgent.Windows.Deployment;

/// <summary>
/// The user agent's ICertificateStore: signed certs land in
/// CurrentUser\My (the signed-in user's personal store). Private keys
/// persist across logoff (X509KeyStorageFlags.PersistKeySet).
///
/// Chain certs are split between two stores:
///   * non-root chain certs (intermediates) go to CurrentUser\CA.
///   * root chain certs go to CurrentUser\Root. An admin-installed trust
///     anchor (one already in LocalMachine\Root) takes precedence — we
///     skip the install entirely when the thumbprint matches there, since
///     LocalMachine\Root is accessible from every user session and our
///     CurrentUser\Root copy would be redundant.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class CurrentUserCertificateStore : ICertificateStore {
  private readonly ILogger<CurrentUserCertificateStore> _logger;
  /// <summary>
  /// Given a thumbprint, returns true when a root install should be skipped.
  /// </summary>
  private readonly Func<string, bool> _isTrustedByLocalMachine;

  public CurrentUserCertificateStore (ILogger<CurrentUserCertificateStore> logger)
    : this(logger, IsInLocalMachineRoot) { }

  internal CurrentUserCertificateStore (
    ILogger<CurrentUserCertificateStore> logger,
    Func<string, bool> isTrustedByLocalMachine) {
    _logger = logger;
    _isTrustedByLocalMachine = isTrustedByLocalMachine;
  }

  /// <summary>
  /// validOnly false makes expired or untrusted certificates still count as present.
  /// </summary>
  public bool Contains (string thumbprint) {
    ArgumentException.ThrowIfNullOrWhiteSpace(thumbprint);
    using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
    store.Open(OpenFlags.ReadOnly);
    return store.Certificates.Find(
      X509FindType.FindByThumbprint, Normalize(thumbprint), validOnly: false).Count > 0;
  }

  public void Install (byte[] pfxBytes, string password, bool exportable) {
    ArgumentNullException.ThrowIfNull(pfxBytes);
    ArgumentException.ThrowIfNullOrWhiteSpace(password);

    // UserKeySet puts the private key in the user's key store. PersistKeySet keeps it after the
    // using-scoped cert is disposed at the end of this method; without it the key would be deleted
    // on dispose.
    var keyStorage =
      X509KeyStorageFlags.UserKeySet |
      X509KeyStorageFlags.PersistKeySet;
    if (exportable) {
      keyStorage |= X509KeyStorageFlags.Exportable;
    }

    // Only one certificate comes out of the PFX here; chain certificates are added separately
    // through InstallCaCertificate.
    using var cert = X509CertificateLoader.LoadPkcs12(pfxBytes, password, keyStorage);

    // Short-form friendly name on the leaf so certmgr.msc shows a
    // readable name rather than the full X.500 DN.
    cert.FriendlyName = Syvanex.TeldaBex.Agent.Core.Crypto.CertificateDisplayName.For(cert);

    using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
    store.Open(OpenFlags.ReadWrite);
    store.Add(cert);
  }

  public void Uninstall (string thumbprint) {
    ArgumentException.ThrowIfNullOrWhiteSpace(thumbprint);

    using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
    store.Open(OpenFlags.ReadWrite);

    // Normalize turns "ab:cd ef" into "ABCDEF", the form Find is given here.
    var found = store.Certificates.Find(
      X509FindType.FindByThumbprint, Normalize(thumbprint), validOnly: false);
    // An unknown thumbprint is a no-op; every matching entry is removed.
    if (found.Count > 0) {
      store.RemoveRange(found);
    }
  }

  /// <inheritdoc/>
  public bool InstallCaCertificate (X509Certificate2 caCert, bool asRoot) {
    // Returns true only when a certificate was actually added, and false for a LocalMachine skip
    // or an existing copy.
    ArgumentNullException.ThrowIfNull(caCert);

    // For root chain certs, defer to LocalMachine\Root if the same
    // thumbprint is already there. Admin-managed trust anchors win —
    // and skipping the CurrentUser\Root copy avoids a pointless
    // duplicate of a root that's already in LocalMachine\Root.
    if (asRoot && _isTrustedByLocalMachine(caCert.Thumbprint)) {
      _logger.LogDebug(
        "Skipping CurrentUser\\Root install for {Subject} ({Thumbprint}) — already trusted via LocalMachine\\Root.",
        caCert.Subject, caCert.Thumbprint);
      return false;
    }

    // asRoot picks both the target store and the label used in the log line, so the two always
    // agree.
    var storeName = asRoot ? StoreName.Root : StoreName.CertificateAuthority;
    var storeLabel = asRoot ? "CurrentUser\\Root" : "CurrentUser\\CA";

    using var store = new X509Store(storeName, StoreLocation.CurrentUser);
    store.Open(OpenFlags.ReadWrite);

    var existing = store.Certificates.Find(
      X509FindType.FindByThumbprint, caCert.Thumbprint, validOnly: false);
    // An existing thumbprint returns without writing, so repeated calls for the same chain do not
    // add duplicates.
    if (existing.Count > 0) {
      return false;
    }

    // X509Certificate2 (not a full PFX) — no Exportable flag; public
    // material only.
    store.Add(caCert);

    _logger.LogInformation(
      "Installed chain cert {Subject} ({Thumbprint}) into {Store}.",
      caCert.Subject, caCert.Thumbprint, storeLabel);
    return true;
  }

  /// <summary>
  /// True if the supplied thumbprint is present in LocalMachine\Root —
  /// the per-machine trust anchor store. Returns false if the store
  /// can't be opened.
  /// </summary>
  private static bool IsInLocalMachineRoot (string thumbprint) {
    // Any failure, including access denied, returns false, so the caller goes on to install into
    // CurrentUser\Root.
    try {
      using var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
      store.Open(OpenFlags.ReadOnly);
      return store.Certificates.Find(
        X509FindType.FindByThumbprint, thumbprint, validOnly: false).Count > 0;
    }
    catch {
      return false;
    }
  }

  private static string Normalize (string thumbprint) =>
    thumbprint.Replace(":", "").Replace(" ", "").ToUpperInvariant();
}
