/*
 * Returns one of the requesting user's personal variables, decrypting its value when it is marked
 * secret and recording an audit entry for that reveal. Handle first asks the authorization service
 * about project access, then narrows step by step: the non-deleted project by public id, the
 * environment within that project, and the variable within that environment and user. A missing
 * link at any step throws a NotFoundException with its own code. All reads use AsNoTracking
 * because nothing is written back through the context.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Application.Queries.RevealPersonalVariable;
using Qualetro.Modules.Projects.Application.Services;
using Qualetro.Modules.Projects.Contracts.Dtos;
using Qualetro.Modules.Projects.Domain.Enums;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Qualetro.Shared.Security;

namespace Qualetro.Modules.Projects.Infrastructure.Handlers;

public class RevealPersonalVariableQueryHandler : IQueryHandler<RevealPersonalVariableQuery, RevealedVariableDto>
{
    private readonly ProjectsDbContext _dbContext;
    private readonly ISecretEncryptionService _encryptionService;
    private readonly IResourceAuthorizationService _authService;
    private readonly ISecretAuditService _auditService;

    public RevealPersonalVariableQueryHandler(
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

    public async Task<RevealedVariableDto> Handle(RevealPersonalVariableQuery request, CancellationToken cancellationToken)
    {
        // The access check comes before any query, so no lookup runs for a caller the
        // authorization service rejects.
        await _authService.EnsureCanAccessProjectAsync(request.ProjectPublicId, cancellationToken);

        // Only Id and OrganizationId are projected: Id scopes the environment lookup, and both
        // values are passed to the audit entry.
        var project = await _dbContext.Projects
            .AsNoTracking()
            .Where(p => p.PublicId == request.ProjectPublicId && !p.IsDeleted)
            .Select(p => new { p.Id, p.OrganizationId })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");

        // Matching on ProjectId as well as the public id means an environment id from a different
        // project gives ENVIRONMENT_NOT_FOUND, not that environment.
        var environment = await _dbContext.Environments
            .AsNoTracking()
            .Where(e => e.PublicId == request.EnvironmentPublicId && e.ProjectId == project.Id)
            .Select(e => new { e.Id })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Environment not found.", "ENVIRONMENT_NOT_FOUND");

        // The UserId filter limits the result to the requester's own variable, so another user's
        // variable with the same public id is reported as not found.
        var variable = await _dbContext.PersonalVariables
            .AsNoTracking()
            .FirstOrDefaultAsync(v =>
                v.PublicId == request.VariablePublicId &&
                v.UserId == request.UserId &&
                v.EnvironmentId == environment.Id,
                cancellationToken);

        if (variable is null)
        {
            throw new NotFoundException("Personal variable not found.", "PERSONAL_VARIABLE_NOT_FOUND");
        }

        // Secret values are passed through Decrypt before being returned; non-secret values are
        // returned exactly as stored.
        var displayedValue = variable.IsSecret ? _encryptionService.Decrypt(variable.Value) : variable.Value;

        // Only secret reveals are audited, and the entry carries the variable key rather than its
        // value.
        if (variable.IsSecret)
        {
            await _auditService.LogAsync(
                userId: request.UserId,
                organizationId: project.OrganizationId,
                projectId: project.Id,
                action: SecretAuditAction.Revealed,
                variableKey: variable.Key,
                scope: VariableScope.Personal,
                cancellationToken: cancellationToken);
        }

        return new RevealedVariableDto(variable.PublicId, variable.Key, displayedValue);
    }
}
