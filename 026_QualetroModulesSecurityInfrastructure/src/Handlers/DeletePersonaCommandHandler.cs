using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Security.Application.Commands.DeletePersona;
using Qualetro.Modules.Security.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Security.Infrastructure.Handlers;

public sealed class DeletePersonaCommandHandler(SecurityDbContext dbContext, ProjectsDbContext projectsDbContext)
    : ICommandHandler<DeletePersonaCommand>
{
    public async Task Handle(DeletePersonaCommand request, CancellationToken cancellationToken)
    {
        var projectId = await projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);
        var persona = await dbContext.Personas
            .FirstOrDefaultAsync(p => p.PublicId == request.PersonaPublicId && p.ProjectId == projectId, cancellationToken)
            ?? throw new NotFoundException("Persona", request.PersonaPublicId);
        // The entity's own Delete is used, not Remove on the set. Nothing here checks whether scan
        // profiles still refer to the persona.
        persona.Delete(request.DeletedByUserId);
        await dbContext.SaveChangesAsync(cancellationToken);
    }
}
