/*
 * Returns the value of one organization-level variable, decrypting it if it is secret. The
 * variable is found by its public id and the organization id from the request together, with no
 * separate resource authorization call. Reveals of secrets are audited with organization scope and
 * no project id, using the user id from the current user service rather than the request.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Application.Queries.RevealOrgVariable;
using Qualetro.Modules.Projects.Application.Services;
using Qualetro.Modules.Projects.Contracts.Dtos;
using Qualetro.Modules.Projects.Domain.Enums;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Qualetro.Shared.Security;

namespace Qualetro.Modules.Projects.Infrastructure.Handlers;

public class RevealOrgVariableQueryHandler
    : IQueryHandler<RevealOrgVariableQuery, RevealedOrgVariableDto>
{
    private readonly ProjectsDbContext _dbContext;
    private readonly ISecretEncryptionService _encryptionService;
    private readonly ISecretAuditService _auditService;
    private readonly ICurrentUserService _currentUser;

    public RevealOrgVariableQueryHandler(
        ProjectsDbContext dbContext,
        ISecretEncryptionService encryptionService,
        ISecretAuditService auditService,
        ICurrentUserService currentUser)
    {
        _dbContext = dbContext;
        _encryptionService = encryptionService;
        _auditService = auditService;
        _currentUser = currentUser;
    }

    public async Task<RevealedOrgVariableDto> Handle(
        RevealOrgVariableQuery request, CancellationToken cancellationToken)
    {
        // The variable must match both the public id and the requested organization, so an id that
        // belongs to another organization gives ORG_VARIABLE_NOT_FOUND.
        var orgVariable = await _dbContext.OrgVariables
            .AsNoTracking()
            .FirstOrDefaultAsync(
                v => v.PublicId == request.VariablePublicId && v.OrganizationId == request.OrganizationId,
                cancellationToken)
            ?? throw new NotFoundException("Organization variable not found.", "ORG_VARIABLE_NOT_FOUND");

        // Non-secret values are returned as stored; only secret values are decrypted.
        var decryptedValue = orgVariable.IsSecret
            ? _encryptionService.Decrypt(orgVariable.Value)
            : orgVariable.Value;

        if (orgVariable.IsSecret)
        {
            // The current user is looked up only when a secret is revealed, after decryption has
            // succeeded.
            var userId = _currentUser.GetRequiredUserId();
            await _auditService.LogAsync(
                userId, request.OrganizationId, null,
                SecretAuditAction.Revealed, orgVariable.Key, VariableScope.Organization, cancellationToken);
        }

        return new RevealedOrgVariableDto(orgVariable.PublicId, orgVariable.Key, decryptedValue);
    }
}
