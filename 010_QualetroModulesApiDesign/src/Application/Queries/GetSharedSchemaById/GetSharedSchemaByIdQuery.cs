using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetSharedSchemaById;

/// <summary>
/// Query to get a shared schema by its public identifier
/// </summary>
[RequirePermission("specs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetSharedSchemaByIdQuery(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SharedSchemaPublicId) : IQuery<SharedSchemaDetailDto>, IProjectScoped;
