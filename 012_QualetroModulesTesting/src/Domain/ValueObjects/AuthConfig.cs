namespace Qualetro.Modules.Testing.Domain.ValueObjects;

/// <summary>
/// Base of the auth settings a test request can carry (environment, suite or test case level).
/// Type is the stored discriminator ("none", "basic", "bearer", "apiKey", "oauth2", "jwt",
/// "awsSigv4", "oauth1", "digest", "hawk", "ntlm").
/// </summary>
public abstract record AuthConfig
{
    public abstract string Type { get; }
}
