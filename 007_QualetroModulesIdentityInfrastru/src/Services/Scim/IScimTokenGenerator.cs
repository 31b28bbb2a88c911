namespace Qualetro.Modules.Identity.Infrastructure.Services.Scim;

/// <summary>
/// SCIM 2.0 token-generation and hashing service.
/// </summary>
public interface IScimTokenGenerator
{
    /// <summary>
    /// Generates a fresh SCIM token.
    /// </summary>
    ScimTokenMaterial Generate();

    /// <summary>
    /// Returns the hashed representation of a plaintext SCIM token.
    /// </summary>
    string Hash(string plaintextToken);
}
