/*
 * Query record for one page of an organization's secret audit log, returning
 * SecretAuditLogPageDto.
 */
using Qualetro.Modules.Projects.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Projects.Application.Queries.GetSecretAuditLog;

[RequirePermission("org:manage-governance")]  // org-wide governance
public record GetSecretAuditLogQuery(
    long OrganizationId,
    Guid? ProjectPublicId,
    string? ActionFilter,
    Guid? UserPublicIdFilter,
    DateTime? From,
    DateTime? To,
    int Page = 1,
    int PageSize = 50) : IQuery<SecretAuditLogPageDto>;
