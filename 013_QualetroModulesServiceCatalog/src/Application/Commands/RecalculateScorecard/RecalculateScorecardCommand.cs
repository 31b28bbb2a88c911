using MediatR;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ServiceCatalog.Application.Commands.RecalculateScorecard;

/// <summary>
/// Recalculates the scorecard of the named project.
/// </summary>
[RequirePermission("catalog:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record RecalculateScorecardCommand(long OrganizationId, Guid ProjectPublicId)
    : ICommand, IProjectScoped;
