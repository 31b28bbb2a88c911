using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Security.Domain.Scanning;
using Qualetro.Modules.Security.Infrastructure.Data;
using Qualetro.Modules.Testing.Contracts;

namespace Qualetro.Modules.Security.Infrastructure.Services;

/// <summary>
/// Turns the project's personas into request credentials for one environment, through the
/// Testing module's auth resolution. The default persona is the environment's own auth.
/// </summary>
public sealed class PersonaResolver(SecurityDbContext dbContext, ITestingModule testingModule) : IPersonaResolver
{
    public const string DefaultPersonaName = "default";

    public async Task<PersonaResolutionResult> ResolveAllAsync(
        long projectId, long environmentId,
        IReadOnlyCollection<string> personaNames, bool includeDefault,
        CancellationToken cancellationToken)
    {
        var personas = await dbContext.Personas.AsNoTracking()
            .Where(p => p.ProjectId == projectId && personaNames.Contains(p.Name))
            .ToListAsync(cancellationToken);

        var resolved = new Dictionary<string, ResolvedPersona>(StringComparer.OrdinalIgnoreCase);
        var missing = new List<string>();
        foreach (var name in personaNames)
        {
            var persona = personas.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            if (persona is null)
            {
                missing.Add(name);
                continue;
            }
            var auth = await testingModule.ResolveAuthForRequestAsync(persona.EncryptedAuthConfigJson, environmentId, cancellationToken);
            resolved[persona.Name] = new ResolvedPersona(persona.Name, false,
                auth?.Headers ?? new Dictionary<string, string>(), auth?.QueryParams ?? new Dictionary<string, string>());
        }

        if (includeDefault)
        {
            var auth = await testingModule.ResolveEnvironmentAuthForRequestAsync(environmentId, cancellationToken);
            resolved[DefaultPersonaName] = new ResolvedPersona(DefaultPersonaName, true,
                auth?.Headers ?? new Dictionary<string, string>(), auth?.QueryParams ?? new Dictionary<string, string>());
        }

        return new PersonaResolutionResult(resolved, missing);
    }
}
