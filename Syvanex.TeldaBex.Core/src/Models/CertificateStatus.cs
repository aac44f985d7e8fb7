/*
 * default(CertificateStatus) is Active, so an unset status reads as Active.
 */
namespace Syvanex.TeldaBex.Core.Models;

public enum CertificateStatus
{
    Active,
    Revoked,
    Suspended,
    Expired,
    Pending,
    Issued = Active
}
