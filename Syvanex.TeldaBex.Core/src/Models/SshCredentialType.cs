/*
 * How an SSH deployment target signs in: with a password or with a private key.
 */
namespace Syvanex.TeldaBex.Core.Models;

public enum SshCredentialType
{
    Password,
    PrivateKey
}
