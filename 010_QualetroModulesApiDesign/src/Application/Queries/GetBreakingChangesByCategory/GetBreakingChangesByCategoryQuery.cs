using Qualetro.Shared.Authorization;

using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetBreakingChangesByCategory;

/// <summary>
/// Category breakdown.
/// </summary>
public record CategoryBreakdown(
    string Category,
    int Count,
    int Percentage
);

/// <summary>
/// Organization breaking change by category data.
/// </summary>
public record BreakingChangeByCategoryDto(
    int TotalBreakingChanges,
    IReadOnlyList<CategoryBreakdown> Categories
);

/// <summary>
/// Query to get breaking changes by category for an organization.
/// </summary>
/// <param name="OrganizationId">The organization ID.</param>
[RequireOrgMembership]
public record GetBreakingChangesByCategoryQuery(
    long OrganizationId
) : IQuery<BreakingChangeByCategoryDto>;
