/*
 * Organization-wide request for a mock usage breakdown, marked by an org membership attribute
 * rather than a permission string.
 */
using Qualetro.Modules.MockServer.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.MockServer.Application.Queries.GetMockUsageBreakdown;

[RequireOrgMembership]
public record GetMockUsageBreakdownQuery(long OrganizationId) : IQuery<MockUsageBreakdownDto>;
