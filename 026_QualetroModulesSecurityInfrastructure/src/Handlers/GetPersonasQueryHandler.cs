using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Security.Application.Queries.GetPersonas;
using Qualetro.Modules.Security.Contracts.Dtos;
using Qualetro.Modules.Security.Infrastructure.Data;
using Qualetro.Modules.Security.Infrastructure.Services;
using Qualetro.Modules.Testing.Contracts;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Security.Infrastructure.Handlers;

/// <summary>Lists the project's personas by name, their auth configs masked.</summary>
public sealed class GetPersonasQueryHandler(
    SecurityDbContext dbContext, ProjectsDbContext projectsDbContext, ITestingModule testingModule)
    : IQueryHandler<GetPersonasQuery, IReadOnlyList<SecurityPersonaDto>>
{
    public async Task<IReadOnlyList<SecurityPersonaDto>> Handle(GetPersonasQuery request, CancellationToken cancellationToken)
    {
        var projectId = await projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);
        var personas = await dbContext.Personas.AsNoTracking()
            .Where(p => p.ProjectId == projectId).OrderBy(p => p.Name)
            .ToListAsync(cancellationToken);
        // Sized to the count up front. Masking is awaited one persona at a time, so the list keeps
        // the name order.
        var result = new List<SecurityPersonaDto>(personas.Count);
        // This makes one masking call per persona, so the cost grows with the number of personas.
        // An empty project gives an empty list.
        foreach (var persona in personas)
            result.Add(persona.ToDto(await testingModule.MaskAuthConfigJsonAsync(persona.EncryptedAuthConfigJson, cancellationToken)));
        return result;
    }
}
