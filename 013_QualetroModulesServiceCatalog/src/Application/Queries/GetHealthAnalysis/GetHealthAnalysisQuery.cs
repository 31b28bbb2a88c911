/*
 * Organization-wide query, carrying only the numeric organization id, answered with a
 * HealthAnalysisDto.
 */
using Qualetro.Modules.ServiceCatalog.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ServiceCatalog.Application.Queries.GetHealthAnalysis;

[RequirePermission(Permissions.CatalogRead)]
public record GetHealthAnalysisQuery(
    long OrganizationId
) : IQuery<HealthAnalysisDto>;
