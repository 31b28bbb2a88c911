/*
 * Describes a request to assess the impact of proposed changes to a single endpoint, located by
 * organization, project and endpoint ids, yielding an ImpactAnalysisResult.
 */
using Qualetro.Modules.ServiceCatalog.Contracts.Dtos;
using Qualetro.Modules.ServiceCatalog.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ServiceCatalog.Application.Queries.AnalyzeEndpointImpact;

/// <summary>
/// One proposed edit to the endpoint; either value may be null.
/// </summary>
public record EndpointChangeInput(
    EndpointChangeType ChangeType,
    string PropertyPath,
    string? OldValue,
    string? NewValue);

[RequirePermission("catalog:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record AnalyzeEndpointImpactQuery(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid EndpointPublicId,
    IReadOnlyList<EndpointChangeInput> Changes) : IQuery<ImpactAnalysisResult>, IProjectScoped;
