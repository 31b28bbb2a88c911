/*
 * Creates a variable owned by one user within one project environment, encrypting the value when
 * it is secret. Handle checks project access, resolves the non-deleted project and then an
 * environment that must belong to it, rejects a key the same user already has in that environment,
 * and saves the entity. Secret creations are then audited with the project's organization and id,
 * and the returned DTO masks secret values.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Application.Commands.CreatePersonalVariable;
using Qualetro.Modules.Projects.Application.Services;
using Qualetro.Modules.Projects.Contracts.Dtos;
using Qualetro.Modules.Projects.Domain.Entities;
using Qualetro.Modules.Projects.Domain.Enums;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Qualetro.Shared.Security;

namespace Qualetro.Modules.Projects.Infrastructure.Handlers;

public class CreatePersonalVariableCommandHandler : ICommandHandler<CreatePersonalVariableCommand, PersonalVariableDto>
{
    private readonly ProjectsDbContext _dbContext;
    private readonly ISecretEncryptionService _encryptionService;
    private readonly IResourceAuthorizationService _authService;
    private readonly ISecretAuditService _auditService;

    public CreatePersonalVariableCommandHandler(
        ProjectsDbContext dbContext,
        ISecretEncryptionService encryptionService,
        IResourceAuthorizationService authService,
        ISecretAuditService auditService)
    {
        _dbContext = dbContext;
        _encryptionService = encryptionService;
        _authService = authService;
        _auditService = auditService;
    }

    public async Task<PersonalVariableDto> Handle(CreatePersonalVariableCommand request, CancellationToken cancellationToken)
    {
        // Only project access is checked here, not edit rights as in environment creation.
        await _authService.EnsureCanAccessProjectAsync(request.ProjectPublicId, cancellationToken);

        // Resolve project and environment
        var project = await _dbContext.Projects
            .AsNoTracking()
            .FirstOrDefaultAsync(p => p.PublicId == request.ProjectPublicId && !p.IsDeleted, cancellationToken);

        if (project == null)
        {
            throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");
        }

        // The environment is matched by public id and by the resolved project's id, so an
        // environment from another project gives ENVIRONMENT_NOT_FOUND.
        var environment = await _dbContext.Environments
            .AsNoTracking()
            .FirstOrDefaultAsync(e => e.PublicId == request.EnvironmentPublicId && e.ProjectId == project.Id, cancellationToken);

        if (environment == null)
        {
            throw new NotFoundException("Environment not found.", "ENVIRONMENT_NOT_FOUND");
        }

        // Check if key already exists for this user in this environment
        var keyExists = await _dbContext.PersonalVariables
            .AnyAsync(v => v.UserId == request.UserId && v.EnvironmentId == environment.Id && v.Key == request.Key, cancellationToken);

        // Uniqueness covers user, environment and key together: the same key is allowed for
        // another user, or for this user in another environment.
        if (keyExists)
        {
            throw new ConflictException($"A personal variable with key '{request.Key}' already exists in this environment.", "PERSONAL_VARIABLE_DUPLICATE_KEY");
        }

        // Non-secret values are stored as given; secrets go through the encryption service first.
        var encryptedValue = request.IsSecret ? _encryptionService.Encrypt(request.Value) : request.Value;

        var variable = PersonalVariable.Create(
            request.UserId,
            environment.Id,
            request.Key,
            encryptedValue,
            request.IsSecret,
            request.Description);

        // The owner and the recorded creator are the same requesting user.
        variable.SetCreated(request.UserId);

        _dbContext.PersonalVariables.Add(variable);
        await _dbContext.SaveChangesAsync(cancellationToken);

        // The audit runs only after a successful save and, unlike the organization handler,
        // carries the project's organization and id, both read from the untracked project loaded
        // above.
        if (request.IsSecret)
        {
            await _auditService.LogAsync(request.UserId, project.OrganizationId, project.Id, SecretAuditAction.Created, request.Key, VariableScope.Personal, cancellationToken);
        }

        return new PersonalVariableDto(
            variable.PublicId,
            variable.Key,
            variable.IsSecret ? "********" : variable.Value,
            variable.IsSecret,
            variable.Description);
    }
}
