using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetContributorAnalytics;

/// <summary>DTO for contributor analytics.</summary>
public record ContributorAnalyticsDto(
    IReadOnlyList<ContributorDto> Contributors,
    bool HasBusFactorWarning,
    string? BusFactorWarningMessage);

/// <summary>DTO for a contributor.</summary>
public record ContributorDto(
    string UserName,
    int ChangeCount,
    int SpecsContributed,
    double ContributionPercentage,
    DateTime LastActivity);

/// <summary>Query to get contributor analytics for an organization.</summary>
[Qualetro.Shared.Authorization.RequireOrgMembership]
public record GetContributorAnalyticsQuery(
    long OrganizationId) : IQuery<ContributorAnalyticsDto>;
