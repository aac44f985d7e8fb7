using Microsoft.AspNetCore.DataProtection;
using Syvanex.TeldaBex.Core.Abstractions;

namespace Syvanex.TeldaBex.Core.Crypto;

internal sealed class DataProtectionFieldEncryptor : IFieldEncryptor
{
    // Namespaced by version: bumping the suffix re-keys nothing on its own (that belongs to key
    // ROTATION, not this), but it documents that a v2 format would be protected under a new purpose.
    internal const string Purpose = "Syvanex.TeldaBex.FieldEncryption.v1";

    private readonly IDataProtector _protector;

    public DataProtectionFieldEncryptor(IDataProtectionProvider provider)
    {
        _protector = provider.CreateProtector(Purpose);
    }

    public string? Protect(string? plaintext)
        => plaintext is null ? null : _protector.Protect(plaintext);

    public string? Unprotect(string? ciphertext)
        => ciphertext is null ? null : _protector.Unprotect(ciphertext);
}
