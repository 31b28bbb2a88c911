namespace Qualetro.Shared.Exceptions;

/// <summary>
/// Thrown when a request definition (Query or Command record) implements
/// <c>IEndpointRequest</c> but is missing the required
/// <c>[Authorize]</c> or <c>[AllowAnonymous]</c> attribute.
///
/// <para>This is a <b>developer error</b>, not a consumer-supplied-value failure, so it
/// carries a 500, not a 400: nothing the caller sent is wrong.</para>
/// </summary>
public class UnauthorizedRequestDefinitionException(string message)
    : QualetroException(message, DefaultCode, DefaultStatusCode)
{
    /// <summary>HTTP 500, as above.</summary>
    private const int DefaultStatusCode = 500;

    /// <summary>Stable machine-readable code.</summary>
    private const string DefaultCode = "MISSING_AUTHORIZATION_ATTRIBUTE";
}
