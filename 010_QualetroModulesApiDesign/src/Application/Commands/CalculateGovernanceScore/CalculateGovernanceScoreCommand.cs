using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using MediatR;

namespace Qualetro.Modules.ApiDesign.Application.Commands.CalculateGovernanceScore;

/// <summary>
/// Command to calculate a governance score for a spec.
/// </summary>
[RequirePermission(new[] { "specs:read" })]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record CalculateGovernanceScoreCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId)
    : ICommand<GovernanceScoreDto>, MediatR.IRequest<GovernanceScoreDto>, IProjectScoped;
