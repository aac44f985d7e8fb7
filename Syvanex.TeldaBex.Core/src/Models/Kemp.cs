/*
 * Option enums for one deployment target: how it authenticates, how a certificate is replaced, and
 * how its TLS certificate is checked.
 */
namespace Syvanex.TeldaBex.Core.Models;

public enum KempAuthMode
{
    Basic,
    ClientCertificate
}

public enum KempDeploymentStrategy
{
    RotateAndRebind,
    InPlace,
    AddNewRekeyHttpEnableAdd = RotateAndRebind
}

public enum KempTlsMode
{
    Pinned,
    SystemTrust,
    Insecure,
    SystemCaBundle = SystemTrust
}
