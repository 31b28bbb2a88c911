/*
 * Returns the value of one environment variable, decrypting it if it is marked secret. The lookup
 * runs as a chain: access check on the project, then the non-deleted project, then an environment
 * belonging to that project, then a variable belonging to that environment. Each missing link
 * throws its own not-found code. Only secret values are decrypted, and only secret reveals are
 * written to the audit service, using project scope and the project's organization id. The
 * returned DTO holds the plaintext value.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Application.Queries.RevealEnvironmentVariable;
using Qualetro.Modules.Projects.Application.Services;
using Qualetro.Modules.Projects.Contracts.Dtos;
using Qualetro.Modules.Projects.Domain.Enums;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Qualetro.Shared.Security;

namespace Qualetro.Modules.Projects.Infrastructure.Handlers;

public class RevealEnvironmentVariableQueryHandler
    : IQueryHandler<RevealEnvironmentVariableQuery, RevealedVariableDto>
{
    private readonly ProjectsDbContext _dbContext;
    private readonly ISecretEncryptionService _encryptionService;
    private readonly IResourceAuthorizationService _authService;
    private readonly ISecretAuditService _auditService;

    public RevealEnvironmentVariableQueryHandler(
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

    public async Task<RevealedVariableDto> Handle(
        RevealEnvironmentVariableQuery request, CancellationToken cancellationToken)
    {
        // The access check is keyed on the project public id alone and runs before any database
        // lookup.
        await _authService.EnsureCanAccessProjectAsync(request.ProjectPublicId, cancellationToken);

        var project = await _dbContext.Projects
            .AsNoTracking()
            .FirstOrDefaultAsync(
                p => p.PublicId == request.ProjectPublicId && !p.IsDeleted, cancellationToken)
            ?? throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");

        var environment = await _dbContext.Environments
            .AsNoTracking()
            .FirstOrDefaultAsync(
                e => e.PublicId == request.EnvironmentPublicId && e.ProjectId == project.Id, cancellationToken)
            ?? throw new NotFoundException("Environment not found.", "ENVIRONMENT_NOT_FOUND");

        // The variable must belong to the environment just found, so a variable public id from
        // another environment gives VARIABLE_NOT_FOUND.
        var variable = await _dbContext.EnvironmentVariables
            .AsNoTracking()
            .FirstOrDefaultAsync(
                v => v.PublicId == request.VariablePublicId && v.EnvironmentId == environment.Id,
                cancellationToken)
            ?? throw new NotFoundException("Environment variable not found.", "VARIABLE_NOT_FOUND");

        // Non-secret values are returned exactly as stored; only secret values go through Decrypt.
        var decryptedValue = variable.IsSecret
            ? _encryptionService.Decrypt(variable.Value)
            : variable.Value;

        // The audit entry is written after decryption, so if Decrypt throws, no reveal is logged.
        if (variable.IsSecret)
        {
            // The user id comes from the request, and the organization id comes from the project
            // record rather than the request.
            await _auditService.LogAsync(
                request.UserId, project.OrganizationId, project.Id,
                SecretAuditAction.Revealed, variable.Key, VariableScope.Project, cancellationToken);
        }

        // For secrets, this DTO carries the decrypted plaintext.
        return new RevealedVariableDto(variable.PublicId, variable.Key, decryptedValue);
    }
}
