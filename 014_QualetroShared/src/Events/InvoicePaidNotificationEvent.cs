using System.Diagnostics.CodeAnalysis;

namespace Qualetro.Shared.Events;

/// <summary>
/// Published by <c>qualetro-billing</c> after a Stripe <c>invoice.paid</c> webhook.
/// Consumed by <c>qualetro-notification</c>, which fans out to organization
/// members' in-app feeds and also emails at most one CC address (from billing
/// contacts, priority order) with the PDF link.
/// </summary>
public record InvoicePaidNotificationEvent : IntegrationEvent
{
    /// <summary>
    /// Copy constructor for "with"; every property, required or optional, must be listed or copies
    /// silently drop it.
    /// </summary>
    [SetsRequiredMembers]
    protected InvoicePaidNotificationEvent(InvoicePaidNotificationEvent original) : base(original)
    {
        OrganizationId = original.OrganizationId;
        InvoiceId = original.InvoiceId;
        InvoicePdfUrl = original.InvoicePdfUrl;
        HostedInvoiceUrl = original.HostedInvoiceUrl;
        AmountPaid = original.AmountPaid;
        Currency = original.Currency;
        CustomerName = original.CustomerName;
        InvoiceNumber = original.InvoiceNumber;
        // The list reference is shared with the original, not cloned.
        CcEmails = original.CcEmails;
    }

    /// <summary>
    /// Used by initializers and deserializers; required members must still be set by the caller.
    /// </summary>
    public InvoicePaidNotificationEvent() { }

    /// <summary>
    /// Identifies the organization whose members receive the in-app notification.
    /// </summary>
    public required long OrganizationId { get; init; }

    /// <summary>Stripe Invoice ID (<c>in_xxx</c>) — stable key for idempotency.</summary>
    public required string InvoiceId { get; init; }

    /// <summary>URL to Stripe's hosted PDF. May be <c>null</c>.</summary>
    public string? InvoicePdfUrl { get; init; }

    /// <summary>URL to Stripe's hosted invoice page. May be <c>null</c>.</summary>
    public string? HostedInvoiceUrl { get; init; }

    /// <summary>Amount in the currency's smallest unit (e.g. cents).</summary>
    public required long AmountPaid { get; init; }

    /// <summary>Uppercase ISO currency code.</summary>
    public required string Currency { get; init; }

    /// <summary>Stripe's customer name for the invoice (often the org or card owner).</summary>
    public string? CustomerName { get; init; }

    /// <summary>Stripe's human-readable invoice number, e.g. <c>2160-2221</c>.</summary>
    public string? InvoiceNumber { get; init; }

    /// <summary>
    /// Up to one email address to CC on the paid-invoice notification email,
    /// ordered by priority (<c>InvoicingContact</c> → <c>Necessary</c> →
    /// <c>Other</c> → <c>Administration</c>). Empty when no eligible billing
    /// contact is on file — in that case only the generic Stripe invoice
    /// receipt goes out.
    /// </summary>
    public required IReadOnlyList<string> CcEmails { get; init; }
}
