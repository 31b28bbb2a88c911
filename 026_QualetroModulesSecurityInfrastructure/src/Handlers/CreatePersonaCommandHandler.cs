using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Security.Application.Commands.CreatePersona;
using Qualetro.Modules.Security.Contracts.Dtos;
using Qualetro.Modules.Security.Domain;
using Qualetro.Modules.Security.Domain.Entities;
using Qualetro.Modules.Security.Infrastructure.Data;
using Qualetro.Modules.Security.Infrastructure.Services;
using Qualetro.Modules.Testing.Contracts;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Security.Infrastructure.Handlers;

/// <summary>Creates a persona, at most <see cref="SecurityLimits.MaxPersonasPerProject"/> a project.</summary>
public sealed class CreatePersonaCommandHandler(
    SecurityDbContext dbContext, ProjectsDbContext projectsDbContext, ITestingModule testingModule)
    : ICommandHandler<CreatePersonaCommand, SecurityPersonaDto>
{
    public async Task<SecurityPersonaDto> Handle(CreatePersonaCommand request, CancellationToken cancellationToken)
    {
        var projectId = await projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);
        // A project already at the limit refuses the new persona before any of its input is looked
        // at.
        if (await dbContext.Personas.CountAsync(p => p.ProjectId == projectId, cancellationToken) >= SecurityLimits.MaxPersonasPerProject)
            throw new ValidationException($"A project can have at most {SecurityLimits.MaxPersonasPerProject} personas.");

        var persona = SecurityPersona.Create(request.OrganizationId, projectId, request.CreatorUserId);
        // Fills the persona before Add; if this throws, the entity is never tracked and nothing is
        // saved.
        await PersonaInput.ApplyAsync(persona, dbContext, testingModule, request.Name, request.Description, request.AuthConfigJson, cancellationToken);
        dbContext.Personas.Add(persona);
        await dbContext.SaveChangesAsync(cancellationToken);
        // The DTO gets a masked form of the stored auth config, not the encrypted value itself.
        return persona.ToDto(await testingModule.MaskAuthConfigJsonAsync(persona.EncryptedAuthConfigJson, cancellationToken));
    }
}
