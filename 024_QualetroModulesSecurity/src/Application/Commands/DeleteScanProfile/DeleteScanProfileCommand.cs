using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Security.Application.Commands.DeleteScanProfile;

/// <summary>
/// Needs security:write and the Admin role. As a plain ICommand, it returns no result payload.
/// </summary>
[RequirePermission("security:write")]
[RequireProjectAccess(TeamProjectRole.Admin)]
public record DeleteScanProfileCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid ScanProfilePublicId,
    long DeleterUserId
) : ICommand, IProjectScoped;
