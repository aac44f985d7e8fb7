/*
 * The two methods work as a pair: text from Protect is restored only by Unprotect using the same
 * data-protection purpose and keys.
 */
namespace Syvanex.TeldaBex.Core.Abstractions;

/// <summary>
/// Protects and unprotects known sensitive fields (Device.AgentPskHash,
/// DeploymentCredential.EncryptedPayload, SsoProvider.EncryptedClientSecret,
/// PrivateCertificate.EncryptedPrivateKey) with a dedicated IDataProtector
/// purpose.
/// </summary>
public interface IFieldEncryptor
{
    string Protect(string plaintext);
    string Unprotect(string ciphertext);
}
