/*
 * LetsEncrypt is the ACME provider under the name the console uses.
 */
namespace Syvanex.TeldaBex.Core.Models;

public enum PublicCaRenewalProvider
{
    Manual,
    WebHook,
    Acme,
    LetsEncrypt = Acme
}
