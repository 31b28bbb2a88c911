/*
 * Deletes a user's personal variable in a project. After an access check it loads only the
 * project's id and organization, finds the variable owned by the requesting user in one of that
 * project's environments, removes it, and audits the deletion if the variable was secret.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Application.Commands.DeletePersonalVariable;
using Qualetro.Modules.Projects.Application.Services;
using Qualetro.Modules.Projects.Domain.Enums;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Projects.Infrastructure.Handlers;

public class DeletePersonalVariableCommandHandler : ICommandHandler<DeletePersonalVariableCommand>
{
    private readonly ProjectsDbContext _dbContext;
    private readonly IResourceAuthorizationService _authService;
    private readonly ISecretAuditService _auditService;

    public DeletePersonalVariableCommandHandler(ProjectsDbContext dbContext, IResourceAuthorizationService authService, ISecretAuditService auditService)
    {
        _dbContext = dbContext;
        _authService = authService;
        _auditService = auditService;
    }

    public async Task Handle(DeletePersonalVariableCommand request, CancellationToken cancellationToken)
    {
        // Only access rights, not edit rights, are checked here; ownership is enforced by the
        // UserId match in the variable query below.
        await _authService.EnsureCanAccessProjectAsync(request.ProjectPublicId, cancellationToken);

        // AsNoTracking with a projection fetches just the two values needed later, without
        // tracking the project entity.
        var project = await _dbContext.Projects.AsNoTracking()
            .Where(p => p.PublicId == request.ProjectPublicId && !p.IsDeleted)
            .Select(p => new { p.Id, p.OrganizationId })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");

        var variable = await _dbContext.PersonalVariables.FirstOrDefaultAsync(
            v => v.PublicId == request.VariablePublicId && v.UserId == request.UserId &&
                 _dbContext.Environments.Any(env => env.Id == v.EnvironmentId && env.ProjectId == project.Id),
            cancellationToken)
            ?? throw new NotFoundException("Personal variable not found.", "PERSONAL_VARIABLE_NOT_FOUND");

        var wasSecret = variable.IsSecret;
        var variableKey = variable.Key;

        _dbContext.PersonalVariables.Remove(variable);
        await _dbContext.SaveChangesAsync(cancellationToken);

        // Audit log for secret variable deletion (no value in log)
        if (wasSecret)
        {
            // This is logged after the save, so a failed save leaves no audit entry; the key and
            // scope are recorded, but the value is not.
            await _auditService.LogAsync(request.UserId, project.OrganizationId, project.Id, SecretAuditAction.Deleted, variableKey, VariableScope.Personal, cancellationToken);
        }
    }
}
