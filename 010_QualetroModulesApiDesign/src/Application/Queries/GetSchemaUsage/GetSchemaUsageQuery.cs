/*
 * Query for one schema's usage, answered with a SchemaUsageDto, using the same identifiers as the
 * schema-by-id query.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetSchemaUsage;

/// <summary>
/// VersionPublicId defaults to null, so callers can leave it out.
/// </summary>
[RequirePermission("specs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetSchemaUsageQuery(
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid SchemaPublicId,
    long UserId,
    Guid? VersionPublicId = null)
    : IQuery<SchemaUsageDto>, IProjectScoped;
