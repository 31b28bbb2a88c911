/*
 * Query keyed only by organization id, answered by one OrgSpecQualityAggregateDto and marked with
 * the spec-read permission rather than governance management.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetOrgSpecQualityAggregate;

[RequirePermission(Permissions.SpecsRead)]
public record GetOrgSpecQualityAggregateQuery(long OrganizationId) : IQuery<OrgSpecQualityAggregateDto>;
