using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetCustomStyleGuideRules;

/// <summary>Query to get custom style guide rules for an organization.</summary>
[Qualetro.Shared.Authorization.RequirePermission("specs:read")]
public record GetCustomStyleGuideRulesQuery(
    long OrganizationId) : IQuery<IReadOnlyList<CustomStyleGuideRuleDto>>;
