/*
 * Asks for a page of an organization's credit history, needing billing:read; by default it covers
 * 30 days, all features, page 1, and 50 entries.
 */
using Qualetro.Modules.Billing.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Billing.Application.Queries;

[RequirePermission("billing:read")]
public record GetCreditHistoryQuery(
    long OrganizationId,
    int Days = 30,
    string? FeatureId = null,
    int Page = 1,
    int PageSize = 50
) : IQuery<CreditHistoryDto>;
