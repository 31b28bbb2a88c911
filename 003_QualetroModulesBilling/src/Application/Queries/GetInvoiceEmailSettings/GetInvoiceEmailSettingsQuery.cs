/*
 * Reads one organization's invoice email settings; it asks only billing:read, while changing them
 * asks billing:manage.
 */
using Qualetro.Modules.Billing.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Billing.Application.Queries.GetInvoiceEmailSettings;

[RequirePermission("billing:read")]
public record GetInvoiceEmailSettingsQuery(long OrganizationId) : IQuery<InvoiceEmailSettingsDto>;
