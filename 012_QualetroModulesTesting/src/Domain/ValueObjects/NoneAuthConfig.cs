namespace Qualetro.Modules.Testing.Domain.ValueObjects;

/// <summary>
/// Explicitly no authentication; nothing is added to the request.
/// </summary>
public record NoneAuthConfig : AuthConfig
{
    public override string Type => "none";
}
