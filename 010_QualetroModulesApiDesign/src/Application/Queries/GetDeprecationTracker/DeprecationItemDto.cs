/*
 * Holds one deprecated item of an organization's specs: its project, spec, endpoint, version and
 * timing.
 */
namespace Qualetro.Modules.ApiDesign.Application.Queries.GetDeprecationTracker;

/// <summary>
/// Phase and PlanPublicId default to null, so callers may leave them out.
/// </summary>
public record DeprecationItemDto(
    Guid ProjectPublicId,
    Guid SpecPublicId,
    string SpecName,
    string ItemType,
    Guid EntityPublicId,
    string EndpointPath,
    string HttpMethod,
    string VersionNumber,
    DateTime? SunsetAt,
    int? DaysUntilSunset,
    DateTime DeprecatedAt,
    string? Phase = null,
    Guid? PlanPublicId = null);
