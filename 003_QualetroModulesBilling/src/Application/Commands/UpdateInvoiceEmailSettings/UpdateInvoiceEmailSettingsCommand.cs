/*
 * Carries one organization's invoice email on/off switch and its CC address list, and is declared
 * to yield an InvoiceEmailSettingsDto.
 */
using System.Collections.Generic;
using Qualetro.Modules.Billing.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Billing.Application.Commands.UpdateInvoiceEmailSettings;

[RequirePermission("billing:manage")]
public record UpdateInvoiceEmailSettingsCommand(
    long OrganizationId,
    bool Enabled,
    List<string> CcEmails
) : ICommand<InvoiceEmailSettingsDto>;
