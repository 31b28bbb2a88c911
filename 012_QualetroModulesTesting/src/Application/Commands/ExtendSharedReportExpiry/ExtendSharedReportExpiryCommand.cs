/*
 * Request record for changing a shared report's expiry, returning the updated SharedReportDto.
 */
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.ExtendSharedReportExpiry;

/// <summary>
/// Project access is resolved through the shared report's public id, since the record carries no
/// project id.
/// </summary>
[RequirePermission("tests:write")]
[RequireProjectAccessVia(ProjectScopedResource.TestReport, nameof(SharedReportPublicId), TeamProjectRole.Editor)]
public record ExtendSharedReportExpiryCommand(
    long OrganizationId,
    Guid SharedReportPublicId,
    int ExpiresInHours,
    long UserId) : ICommand<SharedReportDto>;
