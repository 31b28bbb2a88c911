/*
 * Describes a read request for one project's style guide rules, answered with a read-only list of
 * rule DTOs.
 */
using MediatR;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetProjectStyleGuideRules;

/// <summary>
/// Access needs the specs:read permission plus the Viewer project role.
/// </summary>
[RequirePermission("specs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetProjectStyleGuideRulesQuery(
    long OrganizationId,
    Guid ProjectPublicId) : IQuery<IReadOnlyList<ProjectStyleGuideRuleDto>>, IProjectScoped;
