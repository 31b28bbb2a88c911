/*
 * Query listing a spec's schemas, answered with a SchemaListDto and scoped by organization,
 * project, an optional version and an optional branch.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetSchemas;

/// <summary>
/// Only BranchPublicId has a default; VersionPublicId, though nullable, must still be supplied
/// positionally before UserId.
/// </summary>
[RequirePermission("specs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetSchemasQuery(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid? VersionPublicId,
    long UserId,
    Guid? BranchPublicId = null)
    : IQuery<SchemaListDto>, IProjectScoped;
