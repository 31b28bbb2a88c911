namespace Qualetro.Shared.Security;

/// <summary>
/// Encrypts secret values for storage and decrypts them for use.
/// </summary>
public interface ISecretEncryptionService
{
    string Encrypt(string plaintext);

    /// <summary>Decrypts an encrypted value; a value that is not encrypted is returned unchanged.</summary>
    string Decrypt(string ciphertext);

    bool IsEncrypted(string value);
}
