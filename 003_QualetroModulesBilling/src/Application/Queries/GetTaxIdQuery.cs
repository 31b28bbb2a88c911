/*
 * Fetches one organization's tax id as a TaxIdDto, under billing:read.
 */
using Qualetro.Modules.Billing.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Billing.Application.Queries;

[RequirePermission("billing:read")]
public record GetTaxIdQuery(long OrganizationId) : IQuery<TaxIdDto>;
