/*
 * Describes a request to assess the impact of proposed schema changes within one spec, yielding
 * the same ImpactAnalysisResult type as the endpoint query.
 */
using Qualetro.Modules.ServiceCatalog.Contracts.Dtos;
using Qualetro.Modules.ServiceCatalog.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ServiceCatalog.Application.Queries.AnalyzeSchemaImpact;

/// <summary>
/// Same shape as an endpoint change input, plus the schema name each edit targets.
/// </summary>
public record SchemaChangeInput(
    string SchemaName,
    EndpointChangeType ChangeType,
    string PropertyPath,
    string? OldValue,
    string? NewValue);

[RequirePermission("catalog:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record AnalyzeSchemaImpactQuery(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    IReadOnlyList<SchemaChangeInput> SchemaChanges) : IQuery<ImpactAnalysisResult>, IProjectScoped;
