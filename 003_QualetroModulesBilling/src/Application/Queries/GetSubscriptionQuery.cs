/*
 * Fetches one organization's subscription as a SubscriptionDto, keyed solely by its organization
 * id.
 */
using Qualetro.Modules.Billing.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Billing.Application.Queries;

[RequirePermission("billing:read")]
public record GetSubscriptionQuery(long OrganizationId) : IQuery<SubscriptionDto>;
