/*
 * Immutable request to create a deprecation plan for an entity in a spec, typed through ICommand
 * to produce a DeprecationPlanDto.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.CreateDeprecationPlan;

/// <summary>
/// Requires the specs:write permission plus Editor access to the project; the shutdown,
/// warning-header and rate-limit options default to null when a caller omits them.
/// </summary>
[RequirePermission("specs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record CreateDeprecationPlanCommand(
    Guid ProjectPublicId,
    Guid SpecPublicId,
    string EntityType,
    Guid EntityPublicId,
    DateTimeOffset SunsetAt,
    Guid? SuccessorEndpointPublicId,
    Guid? SuccessorSpecPublicId,
    string MigrationGuide,
    long CreatorUserId,
    bool? EnableRateLimiting = null,
    int? RateLimitReductionPercent = null,
    bool? EnableWarningHeader = null,
    bool? AutoShutdown = null,
    int? SoftShutdownDays = null) : ICommand<DeprecationPlanDto>, IProjectScoped;
