/*
 * Contract combining certificate PEM and key PEM into PFX bytes under a password.
 */
namespace Syvanex.TeldaBex.Agent.Core.Crypto;

public interface IPfxBuilder
{
    byte[] Build(string certPem, string keyPem, string password);
}
