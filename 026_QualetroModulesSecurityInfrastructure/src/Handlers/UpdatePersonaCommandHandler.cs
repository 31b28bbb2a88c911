using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Security.Application.Commands.UpdatePersona;
using Qualetro.Modules.Security.Contracts.Dtos;
using Qualetro.Modules.Security.Infrastructure.Data;
using Qualetro.Modules.Security.Infrastructure.Services;
using Qualetro.Modules.Testing.Contracts;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Security.Infrastructure.Handlers;

/// <summary>
/// Replaces a persona's name, description and auth config. The auth config is encrypted again from
/// the JSON that was sent.
/// </summary>
public sealed class UpdatePersonaCommandHandler(
    SecurityDbContext dbContext, ProjectsDbContext projectsDbContext, ITestingModule testingModule)
    : ICommandHandler<UpdatePersonaCommand, SecurityPersonaDto>
{
    public async Task<SecurityPersonaDto> Handle(UpdatePersonaCommand request, CancellationToken cancellationToken)
    {
        var projectId = await projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);
        var persona = await dbContext.Personas
            .FirstOrDefaultAsync(p => p.PublicId == request.PersonaPublicId && p.ProjectId == projectId, cancellationToken)
            ?? throw new NotFoundException("Persona", request.PersonaPublicId);
        // Checks and applies in one step. A failed check throws before anything is saved.
        await PersonaInput.ApplyAsync(persona, dbContext, testingModule, request.Name, request.Description, request.AuthConfigJson, cancellationToken);
        // Marked as modified only once the input has passed.
        persona.SetModified(request.ModifierUserId);
        await dbContext.SaveChangesAsync(cancellationToken);
        // Returned with the auth config masked, like the read handlers.
        return persona.ToDto(await testingModule.MaskAuthConfigJsonAsync(persona.EncryptedAuthConfigJson, cancellationToken));
    }
}
