/*
 * Registers an anonymous email on the waitlist and mails a confirmation link. Handle first drops
 * honeypot submissions. It then looks up the normalized email and takes one of three paths: a new
 * address creates an entry with a fresh token, a pending entry gets a new token, and a confirmed
 * entry returns at once. After saving, the plaintext token is built into a confirmation link and
 * sent through the template and email services. Every path returns the same accepted response.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Notifications.Application.Commands.JoinWaitlist;
using Qualetro.Modules.Notifications.Domain.Entities;
using Qualetro.Modules.Notifications.Infrastructure.Data;
using Qualetro.Modules.Notifications.Infrastructure.Services;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Notifications.Infrastructure.Handlers;

/// <summary>
/// Handles the anonymous waitlist signup command.
///
/// Contract: <c>ConfirmationSent</c> is always <c>true</c>, so the response shape
/// doesn't reveal address state. A brand-new email and an existing pending entry
/// both get a confirmation email. An already-confirmed entry and the honeypot path
/// return without sending anything.
/// </summary>
public class JoinWaitlistCommandHandler
    : ICommandHandler<JoinWaitlistCommand, JoinWaitlistResponse>
{
    private readonly NotificationsDbContext _dbContext;
    private readonly IEmailService _emailService;
    private readonly IEmailTemplateService _templateService;
    private readonly ILogger<JoinWaitlistCommandHandler> _logger;

    public JoinWaitlistCommandHandler(
        NotificationsDbContext dbContext,
        IEmailService emailService,
        IEmailTemplateService templateService,
        ILogger<JoinWaitlistCommandHandler> logger)
    {
        _dbContext = dbContext;
        _emailService = emailService;
        _templateService = templateService;
        _logger = logger;
    }

    /// <summary>
    /// A whitespace-only Company value counts as empty and does not trip the honeypot, so only a
    /// visible value drops the signup.
    /// </summary>
    public async Task<JoinWaitlistResponse> Handle(JoinWaitlistCommand request, CancellationToken cancellationToken)
    {
        // Honeypot: a non-empty Company field means a bot filled the hidden input.
        // Silently drop — return the same shape as a real success.
        if (!string.IsNullOrWhiteSpace(request.Company))
        {
            _logger.LogInformation("Waitlist honeypot triggered — dropping signup.");
            return new JoinWaitlistResponse(Accepted: true);
        }

        // The lookup below compares against the normalized form, so new entries must be stored
        // through Create with this same value.
        var email = WaitlistEntry.Normalize(request.Email);

        var existing = await _dbContext.WaitlistEntries
            .FirstOrDefaultAsync(e => e.Email == email, cancellationToken);

        // The plaintext token only exists in memory here and is passed straight to the email. The
        // token paths are Create for a new address and IssueNewToken for a pending one.
        string plaintextToken;
        if (existing is null)
        {
            var (entry, token) = WaitlistEntry.Create(email, request.SignupIp);
            _dbContext.WaitlistEntries.Add(entry);
            plaintextToken = token;
        }
        else if (existing.IsConfirmed)
        {
            // Already confirmed — idempotent 200, no email.
            return new JoinWaitlistResponse(Accepted: true);
        }
        else
        {
            // Re-signing while pending replaces the token, so a link from an earlier email is
            // presumably no longer the current one.
            plaintextToken = existing.IssueNewToken();
        }

        // Saving happens before sending, so the token the link carries is persisted first. If
        // sending then throws, the entry and token stay saved and the exception propagates to the
        // caller.
        await _dbContext.SaveChangesAsync(cancellationToken);
        await SendConfirmationEmailAsync(email, request.ConfirmUrlBase, plaintextToken, cancellationToken);

        return new JoinWaitlistResponse(Accepted: true);
    }

    private async Task SendConfirmationEmailAsync(
        string email, string confirmUrlBase, string token, CancellationToken cancellationToken)
    {
        // TrimEnd keeps a base ending in "/" from producing "//api". EscapeDataString
        // percent-encodes characters such as '+', '/' and '=' so the token survives as a query
        // value.
        var confirmUrl = confirmUrlBase.TrimEnd('/') +
            "/api/public/waitlist/confirm?token=" + System.Uri.EscapeDataString(token);

        var model = new EmailTemplateModel(
            UserName: string.Empty,
            Title: "Confirm your spot on the Qualetro waitlist",
            Message: null,
            ActionUrl: confirmUrl,
            ActionText: "Confirm my spot",
            ProjectName: null,
            CreatedAt: System.DateTime.UtcNow,
            BaseUrl: "https://app.example");

        var htmlBody = await _templateService.RenderWaitlistConfirmationAsync(model, cancellationToken);
        var textBody =
            $"Confirm your spot on the Qualetro waitlist by opening this link: {confirmUrl}\n\n" +
            "If you didn't request this, ignore this email.";

        // The recipient name is the text before the first '@'. If there is no '@', Split returns
        // the whole string.
        await _emailService.SendEmailAsync(new EmailRequest(
            RecipientEmail: email,
            RecipientName: email.Split('@')[0],
            Subject: "Confirm your spot on the Qualetro waitlist",
            HtmlBody: htmlBody,
            PlainTextBody: textBody,
            Metadata: new Dictionary<string, string>
            {
                ["template"] = "waitlist-confirmation",
                ["delivery_mode"] = "transactional"
            }), cancellationToken);
    }
}
