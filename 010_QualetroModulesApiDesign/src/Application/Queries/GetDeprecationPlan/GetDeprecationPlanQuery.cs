using Qualetro.Modules.ApiDesign.Application.Commands.CreateDeprecationPlan;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetDeprecationPlan;

/// <summary>Query to get a deprecation plan for an entity.</summary>
[Qualetro.Shared.Authorization.RequireProjectAccess(Qualetro.Shared.Authorization.TeamProjectRole.Viewer)]
[Qualetro.Shared.Authorization.RequirePermission("specs:read")]
public record GetDeprecationPlanQuery(
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid EntityPublicId,
    string EntityType) : IQuery<DeprecationPlanDto>, Qualetro.Shared.Authorization.IProjectScoped;
