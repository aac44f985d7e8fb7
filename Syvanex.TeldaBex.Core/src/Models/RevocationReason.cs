/*
 * Values are the RFC 5280 §5.3.1 CRLReason codes: the CA engine writes (int)reason into CRL and
 * OCSP entries. Code 7 is unused by the RFC.
 */
namespace Syvanex.TeldaBex.Core.Models;

public enum RevocationReason
{
    Unspecified = 0,
    KeyCompromise = 1,
    CaCompromise = 2,
    AffiliationChanged = 3,
    Superseded = 4,
    CessationOfOperation = 5,
    CertificateHold = 6,
    RemoveFromCrl = 8,
    PrivilegeWithdrawn = 9,
    AaCompromise = 10
}
