/*
 * Which kind of certificate a deploy-all call names: a public (ACME) certificate or one issued by
 * the private CA.
 */
namespace Syvanex.TeldaBex.Core.Services.Deployment;

public enum CertSource
{
    PublicCertificate,
    IssuedCertificate
}
