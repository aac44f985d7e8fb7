/*
 * Defines the contract that each CA private-key backend implements; the backend is chosen by the
 * ProviderType discriminator. GenerateKeyAsync or ImportKeyAsync creates the key inside the
 * provider and returns an opaque reference string. Every later call (SignAsync,
 * LoadPublicKeyAsync, ExportPrivateKeyPemAsync, DeleteKeyAsync) uses that reference to find the
 * key. Signing goes through SignAsync, so callers work with only the reference and the public key.
 * Callers should check SupportsExport before asking for a PEM export.
 */
using Org.BouncyCastle.Crypto;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Abstractions;

/// <summary>
/// Provider-specific private-key I/O for a CA key.
/// One implementation per <see cref="KeyStorageProvider"/> discriminator.
/// </summary>
/// <remarks>
/// <para>
/// Single-key-as-<c>AsymmetricKeyParameter</c> model: <see cref="LoadPublicKeyAsync"/>
/// returns the public half, <see cref="SignAsync"/> produces a signature over the supplied
/// bytes, and private-key export is opt-in via <see cref="SupportsExport"/> +
/// <see cref="ExportPrivateKeyPemAsync"/>.
/// </para>
/// </remarks>
public interface IKeyStorageProvider
{
    /// <summary>The discriminator this implementation handles.</summary>
    KeyStorageProvider ProviderType { get; }

    /// <summary>
    /// Generates a fresh keypair inside the provider and returns the opaque key
    /// reference string.
    /// </summary>
    Task<string> GenerateKeyAsync(
        KeyAlgorithm algorithm,
        string keyName,
        CancellationToken ct = default);

    /// <summary>
    /// Imports an existing PEM-encoded private key into the provider and returns its
    /// reference.
    /// </summary>
    Task<string> ImportKeyAsync(
        string privateKeyPem,
        string keyName,
        CancellationToken ct = default);

    /// <summary>
    /// Signs <paramref name="dataToSign"/> using the key referenced by
    /// <paramref name="keyReference"/>.
    /// </summary>
    Task<byte[]> SignAsync(
        string keyReference,
        byte[] dataToSign,
        CancellationToken ct = default);

    /// <summary>
    /// Returns the public half of the key referenced by <paramref name="keyReference"/>.
    /// </summary>
    Task<AsymmetricKeyParameter> LoadPublicKeyAsync(
        string keyReference,
        CancellationToken ct = default);

    /// <summary>
    /// Exports the private key as PEM. Only valid when <see cref="SupportsExport"/> is true.
    /// </summary>
    Task<string> ExportPrivateKeyPemAsync(
        string keyReference,
        CancellationToken ct = default);

    /// <summary>True iff the provider can export the private key as PEM.</summary>
    bool SupportsExport { get; }

    /// <summary>Deletes the key material referenced by <paramref name="keyReference"/>.</summary>
    Task DeleteKeyAsync(string keyReference, CancellationToken ct = default);

    /// <summary>
    /// Imports a private key (PEM) and persists it at the explicit
    /// <paramref name="keyReference"/>. Default implementation throws
    /// <see cref="NotSupportedException"/>.
    /// </summary>
    public Task ImportKeyAtReferenceAsync(
        string keyReference,
        string privateKeyPem,
        CancellationToken ct = default)
    {
        // Unlike ImportKeyAsync, the caller picks the reference here. An implementation that does
        // not override this member always throws, so callers must handle NotSupportedException.
        throw new NotSupportedException(
            "This key storage provider does not support importing a key at a specific reference.");
    }
}
