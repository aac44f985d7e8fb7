/*
 * Contract pairing Protect with Unprotect over raw byte arrays.
 */
namespace Syvanex.TeldaBex.Agent.Core.Crypto;

public interface IKeyProtector
{
    byte[] Protect(byte[] plaintext);
    byte[] Unprotect(byte[] ciphertext);
}
