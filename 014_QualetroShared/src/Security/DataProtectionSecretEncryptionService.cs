using Microsoft.AspNetCore.DataProtection;

namespace Qualetro.Shared.Security;

/// <summary>
/// Data Protection implementation of <see cref="ISecretEncryptionService"/>. Each
/// <b>secret value</b> is encrypted as its own ASP.NET Core Data Protection payload
/// using a purpose string dedicated to encrypted SecretVariables, and the result is
/// stored with an <c>ENC:</c> prefix.
/// </summary>
public class DataProtectionSecretEncryptionService : ISecretEncryptionService
{
    private const string EncryptedPrefix = "ENC:";

    private const string Purpose = "Qualetro.SecretVariables.v1";

    private readonly IDataProtector _protector;

    public DataProtectionSecretEncryptionService(IDataProtectionProvider provider)
    {
        ArgumentNullException.ThrowIfNull(provider);
        // Payloads are bound to this purpose string, so changing it makes every stored secret
        // impossible to decrypt.
        _protector = provider.CreateProtector(Purpose);
    }

    public string Encrypt(string plaintext)
    {
        ArgumentNullException.ThrowIfNull(plaintext);

        string protectedPayload = _protector.Protect(plaintext);
        return EncryptedPrefix + protectedPayload;
    }

    public string Decrypt(string ciphertext)
    {
        ArgumentNullException.ThrowIfNull(ciphertext);

        // Values without the prefix are returned unchanged, so plaintext and encrypted values can
        // be stored side by side.
        if (!IsEncrypted(ciphertext))
        {
            return ciphertext;
        }

        string protectedPayload = ciphertext[EncryptedPrefix.Length..];
        // Unprotect throws when the payload was tampered with or its key is not in the key ring;
        // that exception is not caught here.
        return _protector.Unprotect(protectedPayload);
    }

    /// <summary>
    /// The prefix check is ordinal and case-sensitive, so "enc:" is treated as plaintext.
    /// </summary>
    public bool IsEncrypted(string value) =>
        !string.IsNullOrEmpty(value) &&
        value.StartsWith(EncryptedPrefix, StringComparison.Ordinal);
}
