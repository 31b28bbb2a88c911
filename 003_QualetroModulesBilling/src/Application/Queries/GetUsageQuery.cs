/*
 * Fetches one organization's usage figures as a UsageResultDto, asking the billing:read
 * permission.
 */
using Qualetro.Modules.Billing.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Billing.Application.Queries;

[RequirePermission("billing:read")]
public record GetUsageQuery(long OrganizationId) : IQuery<UsageResultDto>;
