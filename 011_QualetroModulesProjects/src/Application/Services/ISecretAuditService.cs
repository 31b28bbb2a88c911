/*
 * Declares the audit hook that records one secret-related action on a variable, keyed by user,
 * organization, optional project and scope.
 */
using Qualetro.Modules.Projects.Domain.Enums;

namespace Qualetro.Modules.Projects.Application.Services;

public interface ISecretAuditService
{
    Task LogAsync(
        long userId,
        long organizationId,
        long? projectId,
        SecretAuditAction action,
        string variableKey,
        VariableScope scope,
        CancellationToken cancellationToken = default);
}
