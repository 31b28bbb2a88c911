/*
 * Wraps a read-only list of invoices as one result object.
 */
namespace Qualetro.Modules.Billing.Contracts.Dtos;

public record InvoicesResultDto(IReadOnlyList<InvoiceDto> Invoices);
