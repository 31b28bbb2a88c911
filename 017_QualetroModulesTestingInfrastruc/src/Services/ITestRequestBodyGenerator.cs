namespace Qualetro.Modules.Testing.Infrastructure.Services;

/// <summary>
/// Generates a sample request body from a JSON Schema's <c>properties</c>.
/// Used when a test case has no explicit body but links a contract with a known
/// RequestBodySchemaJson — produces a structurally valid placeholder so the
/// outbound request has the correct wire shape. For destructive HTTP methods
/// <c>required</c> fields are NULLed (so guard clauses tied to them fire); for
/// all other methods required fields get their natural empty value.
/// </summary>
public interface ITestRequestBodyGenerator
{
    /// <summary>
    /// Returns a JSON object string generated from the schema. Returns
    /// <c>string.Empty</c> when the schema is null/empty, malformed, has no
    /// <c>properties</c> object, or yields no fields (unless <c>required</c>
    /// declares wire-shape-critical fields on a destructive method).
    /// </summary>
    string Generate(string? requestBodySchemaJson, string? method);
}
