/*
 * Contract: an RSA key plus CSR from a size, a subject and SANs.
 */
namespace Syvanex.TeldaBex.Agent.Core.Crypto;

public interface IKeyGenerator
{
    KeyAndCsr GenerateRsaWithCsr(int keySize, string subjectDn, IReadOnlyList<SanEntry> sans);
}
