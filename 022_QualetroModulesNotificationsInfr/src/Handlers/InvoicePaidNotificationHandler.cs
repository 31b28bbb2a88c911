/*
 * Reacts to an invoice-paid event by telling the organization's owners and admins, plus any CC
 * addresses, about the payment. The amount and subject are formatted once and the email body is
 * rendered once, then reused for every recipient. Each admin gets an in-app notification sent
 * through MediatR and an email. CC addresses get email only, and addresses already emailed are
 * skipped without regard to case. A shared counter caps successful recipients at ten across both
 * loops. A failure for one recipient is logged and the rest still run.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Qualetro.Modules.Identity.Domain.Entities;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Modules.Notifications.Application.Commands.CreateNotification;
using Qualetro.Modules.Notifications.Infrastructure.Configuration;
using Qualetro.Modules.Notifications.Infrastructure.Services;
using Qualetro.Shared.Events;
using MediatR;

namespace Qualetro.Modules.Notifications.Infrastructure.Handlers;

/// <summary>
/// Handles InvoicePaidNotificationEvent by sending invoice paid notifications and emails.
/// </summary>
public class InvoicePaidNotificationHandler : INotificationHandler<InvoicePaidNotificationEvent>
{
    private readonly IdentityDbContext _identityDbContext;
    private readonly ISender _sender;
    private readonly IEmailService _emailService;
    private readonly IEmailTemplateService _emailTemplateService;
    private readonly EmailSettings _emailSettings;
    private readonly ILogger<InvoicePaidNotificationHandler> _logger;

    /// <summary>
    /// Only successful sends count, and admins and CC recipients share the limit. Failed attempts
    /// do not use a slot: with 12 admins where 2 fail, ten are notified and the CC loop stops at
    /// once.
    /// </summary>
    private const int MaxRecipients = 10;

    public InvoicePaidNotificationHandler(
        IdentityDbContext identityDbContext,
        ISender sender,
        IEmailService emailService,
        IEmailTemplateService emailTemplateService,
        IOptions<EmailSettings> emailSettings,
        ILogger<InvoicePaidNotificationHandler> logger)
    {
        _identityDbContext = identityDbContext;
        _sender = sender;
        _emailService = emailService;
        _emailTemplateService = emailTemplateService;
        _emailSettings = emailSettings.Value;
        _logger = logger;
    }

    public async Task Handle(InvoicePaidNotificationEvent notification, CancellationToken cancellationToken)
    {
        // 1. Get org admin/owner emails
        var admins = await GetOrgAdminsAsync(notification.OrganizationId, cancellationToken);

        // 2. Format amount for the email body
        var formattedAmount = FormatAmount(notification.AmountPaid, notification.Currency);
        // Without an invoice number the invoice ID is shown instead. The same fallback is used in
        // the subject, the email body and the in-app message.
        var invoiceDisplayLabel = notification.InvoiceNumber ?? notification.InvoiceId;
        var subject = $"Invoice {invoiceDisplayLabel} — {formattedAmount}";

        // 3. Pre-render the shared email body
        var emailModel = new InvoicePaidEmailModel(
            CustomerName: notification.CustomerName ?? "your organization",
            InvoiceNumber: invoiceDisplayLabel,
            FormattedAmount: formattedAmount,
            IssueDate: DateTime.UtcNow.ToString("MMMM d, yyyy", System.Globalization.CultureInfo.InvariantCulture),
            HostedInvoiceUrl: notification.HostedInvoiceUrl,
            InvoicePdfUrl: notification.InvoicePdfUrl,
            BaseUrl: _emailSettings.Templates.BaseUrl);

        var emailBody = await _emailTemplateService.RenderInvoicePaidAsync(emailModel, cancellationToken);

        // 4. Send notification + email to each admin (cap at MaxRecipients)
        var recipientCount = 0;
        // The key is built only from the organization and invoice, so every admin's notification,
        // and any repeat of the event for the same invoice, carries the same key.
        var dedupKey = $"billing.invoice_paid:{notification.OrganizationId}:{notification.InvoiceId}";
        var notifiedEmails = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var admin in admins)
        {
            if (recipientCount >= MaxRecipients) break;

            try
            {
                // Create in-product notification
                await _sender.Send(new CreateNotificationCommand(
                    UserId: admin.UserId,
                    OrganizationId: notification.OrganizationId,
                    Type: "billing.invoice_paid",
                    Title: "Invoice paid",
                    Message: $"Invoice {notification.InvoiceNumber ?? notification.InvoiceId} for {formattedAmount} has been processed.",
                    ActionUrl: "/settings/billing",
                    DedupKey: dedupKey), cancellationToken);

                // Send email
                await _emailService.SendEmailAsync(new EmailRequest(
                    RecipientEmail: admin.Email,
                    RecipientName: admin.Name,
                    Subject: subject,
                    HtmlBody: emailBody), cancellationToken);

                // The address is recorded only after both sends succeed, so an admin whose sends
                // failed can still be emailed if the same address appears among the CC recipients.
                notifiedEmails.Add(admin.Email);
                recipientCount++;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to send invoice paid notification to user {UserId}", admin.UserId);
            }
        }

        // 5. Send email-only to CC recipients (billing contacts), skipping duplicates
        foreach (var ccEmail in notification.CcEmails)
        {
            if (recipientCount >= MaxRecipients) break;
            // HashSet.Add returns false for an address already present, ignoring case. This skips
            // both duplicates within the CC list and CC addresses that match an admin who was
            // notified.
            if (!notifiedEmails.Add(ccEmail)) continue;

            try
            {
                await _emailService.SendEmailAsync(new EmailRequest(
                    RecipientEmail: ccEmail,
                    RecipientName: ccEmail,
                    Subject: subject,
                    HtmlBody: emailBody), cancellationToken);

                // The address is added to the set before the send, so when a send throws, a later
                // duplicate of that address is still skipped while the counter stays unchanged.
                recipientCount++;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to send invoice paid email to CC recipient {Email}", ccEmail);
            }
        }

        // The logged count is successful sends only and is zero when there are no admins and no CC
        // addresses.
        _logger.LogInformation(
            "Invoice paid notifications sent for invoice {InvoiceId}: {RecipientCount} recipients",
            notification.InvoiceId, recipientCount);
    }

    private async Task<List<OrgAdminInfo>> GetOrgAdminsAsync(long orgId, CancellationToken ct)
    {
        return await _identityDbContext.OrganizationMembers
            .AsNoTracking()
            .Include(m => m.User)
            .Where(m => m.OrganizationId == orgId &&
                       (m.Role == Qualetro.Shared.Authorization.MemberRole.Owner || m.Role == Qualetro.Shared.Authorization.MemberRole.Admin))
            .Select(m => new OrgAdminInfo(
                m.UserId,
                m.User.Email,
                m.User.Name ?? m.User.Email.Split('@')[0],
                m.User.PreferredTimeZone))
            .ToListAsync(ct);
    }

    /// <summary>
    /// Treats the value as minor units divided by 100 and prints two decimals with thousands
    /// separators in the invariant culture. For example, 123456 with "usd" gives "USD 1,234.56".
    /// </summary>
    private static string FormatAmount(long amountInCents, string currency)
    {
        var amount = amountInCents / 100m;
        return $"{currency.ToUpperInvariant()} {amount.ToString("N2", System.Globalization.CultureInfo.InvariantCulture)}";
    }
}
