using Qualetro.Modules.Projects.Application.Services;
using Qualetro.Modules.Projects.Domain.Entities;
using Qualetro.Modules.Projects.Domain.Enums;
using Qualetro.Modules.Projects.Infrastructure.Data;

namespace Qualetro.Modules.Projects.Infrastructure.Services;

/// <summary>
/// Writes one <see cref="SecretAuditLog"/> row per call and saves it at once. Callers log only
/// after their own changes were saved, so a failed change leaves no audit entry.
/// </summary>
public class SecretAuditService : ISecretAuditService
{
    private readonly ProjectsDbContext _dbContext;

    public SecretAuditService(ProjectsDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task LogAsync(
        long userId,
        long organizationId,
        long? projectId,
        SecretAuditAction action,
        string variableKey,
        VariableScope scope,
        CancellationToken cancellationToken = default)
    {
        _dbContext.SecretAuditLogs.Add(
            SecretAuditLog.Create(userId, organizationId, projectId, action, variableKey, scope));
        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
