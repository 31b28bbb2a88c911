/*
 * Query for schema usage counts within a spec, answered with a SchemaUsageCountsDto; unlike the
 * single-schema queries it carries OrganizationId and names no schema.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetSchemaUsageCounts;

/// <summary>
/// VersionPublicId is nullable but has no default, so every caller must pass it, even as null.
/// </summary>
[RequirePermission("specs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetSchemaUsageCountsQuery(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid? VersionPublicId,
    long UserId)
    : IQuery<SchemaUsageCountsDto>, IProjectScoped;
