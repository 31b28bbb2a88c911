using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Security.Application.Queries.GetPersonaById;
using Qualetro.Modules.Security.Contracts.Dtos;
using Qualetro.Modules.Security.Infrastructure.Data;
using Qualetro.Modules.Security.Infrastructure.Services;
using Qualetro.Modules.Testing.Contracts;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Security.Infrastructure.Handlers;

/// <summary>
/// One persona of the project. Its stored encrypted auth config goes through the Testing module's
/// mask before it is put in the DTO.
/// </summary>
public sealed class GetPersonaByIdQueryHandler(
    SecurityDbContext dbContext, ProjectsDbContext projectsDbContext, ITestingModule testingModule)
    : IQueryHandler<GetPersonaByIdQuery, SecurityPersonaDto>
{
    public async Task<SecurityPersonaDto> Handle(GetPersonaByIdQuery request, CancellationToken cancellationToken)
    {
        var projectId = await projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);
        // Scoped by project as well as PublicId, so a persona of another project is NotFound.
        var persona = await dbContext.Personas.AsNoTracking()
            .FirstOrDefaultAsync(p => p.PublicId == request.PersonaPublicId && p.ProjectId == projectId, cancellationToken)
            ?? throw new NotFoundException("Persona", request.PersonaPublicId);
        return persona.ToDto(await testingModule.MaskAuthConfigJsonAsync(persona.EncryptedAuthConfigJson, cancellationToken));
    }
}
