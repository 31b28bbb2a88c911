using MediatR;
using Qualetro.Modules.Security.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Security.Application.Commands.CancelScanRun;

/// <summary>
/// Cancels an in-flight ScanRun. Requires security:execute permission and at least
/// Editor access to the project.
/// </summary>
[RequirePermission("security:execute")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record CancelScanRunCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid ScanRunPublicId,
    long CancelledByUserId
) : ICommand<ScanRunDto>, IProjectScoped;
