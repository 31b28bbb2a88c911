/*
 * Query message for a spec's promotion records within a project, with an optional environment to
 * narrow them to.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetSpecPromotions;

/// <summary>
/// EnvironmentPublicId stays null when no environment is given, and Take is 50 unless the caller
/// sets it.
/// </summary>
[RequirePermission("specs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetSpecPromotionsQuery(
    Guid ProjectPublicId,
    Guid SpecPublicId,
    long OrganizationId,
    Guid? EnvironmentPublicId = null,
    int Take = 50
) : IQuery<IReadOnlyList<SpecPromotionDto>>, IProjectScoped;
