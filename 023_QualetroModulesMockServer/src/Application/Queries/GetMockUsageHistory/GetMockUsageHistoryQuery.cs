/*
 * Request for an organization's mock usage history, typed to yield a MockUsageHistoryDto.
 */
using Qualetro.Modules.MockServer.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.MockServer.Application.Queries.GetMockUsageHistory;

/// <summary>
/// Months defaults to 6 when the caller leaves it out.
/// </summary>
[RequireOrgMembership]
public record GetMockUsageHistoryQuery(long OrganizationId, int Months = 6) : IQuery<MockUsageHistoryDto>;
