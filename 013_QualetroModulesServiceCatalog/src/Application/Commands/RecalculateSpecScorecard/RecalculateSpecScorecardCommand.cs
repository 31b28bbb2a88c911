using MediatR;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ServiceCatalog.Application.Commands.RecalculateSpecScorecard;

/// <summary>
/// Recalculates the scorecard of a single <c>ServiceSpec</c>.
///
/// Access is resolved through the spec's parent project (see <see cref="RequireProjectAccessViaAttribute"/>,
/// <see cref="ProjectScopedResource.ApiSpecification"/>) using SpecPublicId.
/// </summary>
[RequirePermission("catalog:write")]
[RequireProjectAccessVia(
    ProjectScopedResource.ApiSpecification,
    "SpecPublicId",
    TeamProjectRole.Editor)]
public record RecalculateSpecScorecardCommand(long OrganizationId, Guid SpecPublicId)
    : ICommand;
