/*
 * Asks for one organization's credit balance, needing the billing:read permission, and answered
 * with a CreditBalanceDto.
 */
using Qualetro.Modules.Billing.Contracts;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Billing.Application.Queries;

[RequirePermission("billing:read")]
public record GetCreditBalanceQuery(long OrganizationId) : IQuery<CreditBalanceDto>;
