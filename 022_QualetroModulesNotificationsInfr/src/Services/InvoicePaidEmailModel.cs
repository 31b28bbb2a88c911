/*
 * Positional record holding a paid invoice's display strings and links; UnsubscribeUrl is optional
 * and defaults to null.
 */
using System.Web;

namespace Qualetro.Modules.Notifications.Infrastructure.Services;

public record InvoicePaidEmailModel(
    string CustomerName,
    string InvoiceNumber,
    string FormattedAmount,
    string IssueDate,
    string HostedInvoiceUrl,
    string InvoicePdfUrl,
    string BaseUrl,
    string? UnsubscribeUrl = null
);
