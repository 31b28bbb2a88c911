/*
 * Carries the identifiers to queue a run of one scan profile in a project; its declared result is
 * a ScanRunDto.
 */
using Qualetro.Modules.Security.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Security.Application.Commands.EnqueueScanRun;

/// <summary>
/// Needs security:execute, not read or write, plus the Admin project role.
/// </summary>
[RequirePermission("security:execute")]
[RequireProjectAccess(TeamProjectRole.Admin)]
public record EnqueueScanRunCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid ScanProfilePublicId,
    long TriggeredByUserId
) : ICommand<ScanRunDto>, IProjectScoped;
