/*
 * Asks for one organization's billing address, needing the billing:read permission, and answered
 * with a BillingAddressDto.
 */
using Qualetro.Modules.Billing.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Billing.Application.Queries;

[RequirePermission("billing:read")]
public record GetBillingAddressQuery(long OrganizationId) : IQuery<BillingAddressDto>;
