using Qualetro.Modules.MockServer.Domain.Models;

namespace Qualetro.Modules.MockServer.Infrastructure.Services;

/// <summary>
/// Produces Bogus-backed fake values for template expressions and tells template detection which
/// expressions render as bare JSON tokens.
/// </summary>
public interface IFakerService
{
    /// <summary>
    /// Generates a fake value for the given Bogus faker type.
    /// </summary>
    /// <param name="fakerType">Bogus faker type, e.g. "{{faker.name.fullName}}"</param>
    /// <param name="settings">Optional generation settings (locale, ranges, seed).</param>
    string Generate(string fakerType, FakerSettings? settings = null);

    /// <summary>
    /// Returns true if the faker type is recognized by the underlying generation pipeline.
    /// </summary>
    bool IsKnownType(string fakerType);

    /// <summary>
    /// Indicates whether the expression's runtime output should be emitted in a JSON body context
    /// without wrapping it in quotes. This is true for <c>faker.datatype.boolean</c> and any
    /// <c>faker.datatype.number*</c> expression, which both Bogus and Scriban render as unquoted
    /// JSON tokens. String-rendering expressions return false.
    ///
    /// Used by body template detection — numeric/boolean-only expressions should not cause the
    /// response to be flagged as dynamic when the rest of the body is static.
    /// </summary>
    bool RendersAsUnquotedJson(string fakerType);
}
