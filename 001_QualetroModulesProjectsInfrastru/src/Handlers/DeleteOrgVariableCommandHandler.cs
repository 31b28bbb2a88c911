/*
 * Hard-deletes an organization-level variable found by public id within the given organization.
 * When the variable was secret, it then writes an audit entry that records its key but never its
 * value, and that entry depends on the save having succeeded first.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Application.Commands.DeleteOrgVariable;
using Qualetro.Modules.Projects.Application.Services;
using Qualetro.Modules.Projects.Domain.Enums;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Projects.Infrastructure.Handlers;

public class DeleteOrgVariableCommandHandler : ICommandHandler<DeleteOrgVariableCommand>
{
    private readonly ProjectsDbContext _dbContext;
    private readonly ISecretAuditService _auditService;
    private readonly ICurrentUserService _currentUser;

    public DeleteOrgVariableCommandHandler(ProjectsDbContext dbContext, ISecretAuditService auditService, ICurrentUserService currentUser)
    {
        _dbContext = dbContext;
        _auditService = auditService;
        _currentUser = currentUser;
    }

    public async Task Handle(DeleteOrgVariableCommand request, CancellationToken cancellationToken)
    {
        // Filtering on OrganizationId as well as public id means an id from another organization
        // yields NotFound rather than a deletion.
        var variable = await _dbContext.OrgVariables.FirstOrDefaultAsync(
            v => v.PublicId == request.VariablePublicId && v.OrganizationId == request.OrganizationId,
            cancellationToken)
            ?? throw new NotFoundException("Organization variable not found.", "ORG_VARIABLE_NOT_FOUND");

        // The flag and key are copied before the save so the audit step can use them afterwards.
        var wasSecret = variable.IsSecret;
        var variableKey = variable.Key;

        _dbContext.OrgVariables.Remove(variable);
        await _dbContext.SaveChangesAsync(cancellationToken);

        // Audit log for secret variable deletion (no value in log)
        if (wasSecret)
        {
            // The audit runs after the commit, so a failed save writes no entry, while a failing
            // audit call leaves the deletion already committed. The project id is null because the
            // variable has organization scope.
            var requiredUserId = _currentUser.GetRequiredUserId();
            await _auditService.LogAsync(requiredUserId, request.OrganizationId, null, SecretAuditAction.Deleted, variableKey, VariableScope.Organization, cancellationToken);
        }
    }
}
