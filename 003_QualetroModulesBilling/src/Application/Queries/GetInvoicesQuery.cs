/*
 * Asks for one organization's invoices, needing the billing:read permission, and answered with an
 * InvoicesResultDto.
 */
using Qualetro.Modules.Billing.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Billing.Application.Queries;

[RequirePermission("billing:read")]
public record GetInvoicesQuery(long OrganizationId) : IQuery<InvoicesResultDto>;
