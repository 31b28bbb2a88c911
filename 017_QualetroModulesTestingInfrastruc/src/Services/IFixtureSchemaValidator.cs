/*
 * Checks a JSON content string against a JSON schema string and returns a list of
 * FixtureValidationError entries.
 */
using Qualetro.Modules.Testing.Contracts.Dtos;

namespace Qualetro.Modules.Testing.Infrastructure.Services;

public interface IFixtureSchemaValidator
{
    Task<IReadOnlyList<FixtureValidationError>> ValidateAsync(
        string contentJson,
        string jsonSchema,
        CancellationToken cancellationToken = default);
}
