/*
 * Defines the query that asks for an impact analysis of proposed changes to a spec's endpoints,
 * grouped per endpoint and answered with an ImpactAnalysisResult.
 */
using Qualetro.Modules.ServiceCatalog.Application.Queries.AnalyzeEndpointImpact;
using Qualetro.Modules.ServiceCatalog.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ServiceCatalog.Application.Queries.AnalyzeSpecImpact;

/// <summary>
/// Pairs one endpoint, identified by its public id, with the list of changes proposed for it.
/// </summary>
public record SpecEndpointChangeInput(
    Guid EndpointPublicId,
    IReadOnlyList<EndpointChangeInput> Changes);

[RequirePermission(Permissions.CatalogRead)]
[RequireProjectAccess]
public record AnalyzeSpecImpactQuery(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    IReadOnlyList<SpecEndpointChangeInput> EndpointChanges
) : IQuery<ImpactAnalysisResult>, IProjectScoped;
