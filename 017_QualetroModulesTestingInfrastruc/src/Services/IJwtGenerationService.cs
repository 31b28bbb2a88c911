/*
 * Produces a token string asynchronously from a JwtAuthConfig.
 */
using Qualetro.Modules.Testing.Domain.ValueObjects;

namespace Qualetro.Modules.Testing.Infrastructure.Services;

public interface IJwtGenerationService
{
    Task<string> GenerateTokenAsync(JwtAuthConfig config);
}
