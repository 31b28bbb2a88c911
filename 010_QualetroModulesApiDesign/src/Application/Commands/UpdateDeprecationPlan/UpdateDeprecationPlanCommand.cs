/*
 * Carries the input for changing an existing deprecation plan on a project's spec, and handling it
 * yields a DeprecationPlanDto.
 */
using Qualetro.Modules.ApiDesign.Application.Commands.CreateDeprecationPlan;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.UpdateDeprecationPlan;

/// <summary>
/// Callers need the specs:write permission and Editor access to the project; the last five options
/// default to null, so a caller can leave them out.
/// </summary>
[RequirePermission("specs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record UpdateDeprecationPlanCommand(
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid DeprecationPlanPublicId,
    DateTimeOffset? SunsetAt,
    Guid? SuccessorEndpointPublicId,
    Guid? SuccessorSpecPublicId,
    string? MigrationGuide,
    bool UpdateSuccessor,
    long ModifierUserId,
    bool? EnableRateLimiting = null,
    int? RateLimitReductionPercent = null,
    bool? EnableWarningHeader = null,
    bool? AutoShutdown = null,
    int? SoftShutdownDays = null)
    : ICommand<DeprecationPlanDto>, IProjectScoped;
