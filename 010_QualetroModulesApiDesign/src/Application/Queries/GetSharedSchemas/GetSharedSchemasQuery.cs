using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetSharedSchemas;

/// <summary>
/// Query to get all shared schemas for a project
/// </summary>
[RequirePermission("specs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetSharedSchemasQuery(
    long OrganizationId,
    Guid ProjectPublicId) : IQuery<SharedSchemaListDto>, IProjectScoped;
