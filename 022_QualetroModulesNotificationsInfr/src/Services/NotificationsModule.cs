/*
 * Provides the notification module's entry points: a count of an organization's webhooks that are
 * not soft-deleted, plus three transactional mails (email verification, welcome and organization
 * invite). Each send checks its required strings first, takes the app-shell base URL from the link
 * resolver and adds the current region in lower case to the link. It then renders a named template
 * from an EmailTemplateModel and passes an EmailRequest to the email service, tagged with the
 * template name and a "transactional" delivery mode. Rendering and sending run inside a try whose
 * catch logs and swallows every exception, cancellation included. The argument checks run before
 * the try, so they still throw.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Notifications.Contracts;
using Qualetro.Modules.Notifications.Domain.Entities;
using Qualetro.Modules.Notifications.Infrastructure.Data;

namespace Qualetro.Modules.Notifications.Infrastructure.Services;

/// <summary>
/// Holds no mutable state of its own; every call reads the injected services, so the region and
/// base URL are resolved again on each send.
/// </summary>
public sealed class NotificationsModule : INotificationsModule
{
    private readonly NotificationsDbContext _dbContext;
    private readonly IEmailService _emailService;
    private readonly IEmailTemplateService _templateService;
    private readonly IEmailLinkResolver _linkResolver;
    private readonly Qualetro.Shared.Regions.IRegionContext _regionContext;
    private readonly ILogger<NotificationsModule> _logger;

    public NotificationsModule(
        NotificationsDbContext dbContext,
        IEmailService emailService,
        IEmailTemplateService templateService,
        IEmailLinkResolver linkResolver,
        Qualetro.Shared.Regions.IRegionContext regionContext,
        ILogger<NotificationsModule> logger)
    {
        _dbContext = dbContext;
        _emailService = emailService;
        _templateService = templateService;
        _linkResolver = linkResolver;
        _regionContext = regionContext;
        _logger = logger;
    }

    /// <summary>
    /// Counts only rows for this organization whose IsDeleted is false, and returns 0 when there
    /// are none. AsNoTracking fits because the query only counts and loads no entities into the
    /// context.
    /// </summary>
    public async Task<int> GetWebhookCountAsync(long organizationId, CancellationToken cancellationToken = default)
    {
        return await _dbContext.Webhooks
            .AsNoTracking()
            .CountAsync(w => w.OrganizationId == organizationId && !w.IsDeleted, cancellationToken);
    }

    // The email verification link always carries the current region (lower-cased) so the
    // receiving shell can land the request on the right regional backend.
    private string BuildVerifyEmailUrl(string baseUrl, string verificationToken)
    {
        // The region comes from the enum-like value's ToString in lower case, so a region printing
        // as "EU" becomes "eu" in the link.
        var region = _regionContext.CurrentRegion.ToString().ToLowerInvariant();
        // Only the token is escaped, so characters such as '+', '/' or '=' cannot break the query
        // string. For example, "a+b/c" is sent as "a%2Bb%2Fc", while the region is appended as is.
        return $"{baseUrl}/verify-email?token={Uri.EscapeDataString(verificationToken)}&region={region}";
    }

    public async Task SendEmailVerificationAsync(
        string recipientEmail,
        string? recipientName,
        string verificationToken,
        CancellationToken cancellationToken = default)
    {
        // These throw for null or whitespace before the try, so bad arguments reach the caller and
        // are not swallowed with send failures.
        ArgumentException.ThrowIfNullOrWhiteSpace(recipientEmail);
        ArgumentException.ThrowIfNullOrWhiteSpace(verificationToken);

        // Build link before resolving the template so the model only carries fully-resolved URLs.
        var baseUrl = _linkResolver.GetAppShellBaseUrl();
        var verifyUrl = BuildVerifyEmailUrl(baseUrl, verificationToken);
        // With no usable name, the part of the address before the first '@' is used, so "x@y"
        // gives "x"; an input without '@' is used whole.
        var displayName = !string.IsNullOrWhiteSpace(recipientName) ? recipientName! : recipientEmail.Split('@')[0];

        var model = new EmailTemplateModel(
            UserName: displayName,
            Title: "Verify your email",
            Message: null,
            ActionUrl: verifyUrl,
            ActionText: "Verify email address",
            ProjectName: null,
            CreatedAt: DateTime.UtcNow,
            BaseUrl: baseUrl);

        // Everything after this point is best-effort: a template, provider or cancellation
        // exception only produces an error log.
        try
        {
            var renderedHtml = await _templateService.RenderTemplateAsync(
                "user.email_verification_requested",
                model,
                cancellationToken);

            // The SendGrid sender adds each metadata pair as a custom arg on the outgoing message.
            var request = new EmailRequest(
                RecipientEmail: recipientEmail,
                RecipientName: displayName,
                Subject: "Verify your email for Qualetro",
                HtmlBody: renderedHtml,
                Metadata: new Dictionary<string, string>
                {
                    ["template"] = "user.email_verification_requested",
                    ["delivery_mode"] = "transactional",
                });

            // The boolean result is not inspected, so the information log follows any call that
            // returns without throwing.
            await _emailService.SendEmailAsync(request, cancellationToken);
            _logger.LogInformation("Email verification mail dispatched to {Email}", recipientEmail);
        }
        catch (Exception ex)
        {
            // Signup must not break if the verification send fails — the user can request a
            // resend from the gated UI. Log loudly so send failures are visible.
            _logger.LogError(ex, "Failed to send email verification mail to {Email}", recipientEmail);
        }
    }

    /// <summary>
    /// Only a null token selects the welcome-only template. An empty or whitespace token is not
    /// checked here, so it takes the verify-required path and produces a link with an empty token.
    /// </summary>
    public async Task SendWelcomeAsync(
        string recipientEmail,
        string? recipientName,
        string? verificationToken,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(recipientEmail);

        var baseUrl = _linkResolver.GetAppShellBaseUrl();
        var displayName = !string.IsNullOrWhiteSpace(recipientName) ? recipientName! : recipientEmail.Split('@')[0];

        // Two template paths: verification-required (carries a verify link) and email-already-verified
        // (welcome-only). The caller passes a null token to signal the already-verified path;
        // non-null token means the recipient still has to click verify.
        var templateName = verificationToken is null
            ? "user.welcome_only"
            : "user.welcome_verify_required";

        // On the welcome-only path ActionUrl stays null, and the button text changes to "Open
        // Qualetro".
        var verifyUrl = verificationToken is null
            ? null
            : BuildVerifyEmailUrl(baseUrl, verificationToken);

        var model = new EmailTemplateModel(
            UserName: displayName,
            Title: "Welcome to Qualetro",
            Message: null,
            ActionUrl: verifyUrl,
            ActionText: verificationToken is null ? "Open Qualetro" : "Verify email address",
            ProjectName: null,
            CreatedAt: DateTime.UtcNow,
            BaseUrl: baseUrl);

        try
        {
            var renderedHtml = await _templateService.RenderTemplateAsync(templateName, model, cancellationToken);
            var request = new EmailRequest(
                RecipientEmail: recipientEmail,
                RecipientName: displayName,
                Subject: "Welcome to Qualetro",
                HtmlBody: renderedHtml,
                Metadata: new Dictionary<string, string>
                {
                    ["template"] = templateName,
                    ["delivery_mode"] = "transactional",
                });

            await _emailService.SendEmailAsync(request, cancellationToken);
            _logger.LogInformation(
                "Welcome mail dispatched to {Email} (template: {Template})",
                recipientEmail, templateName);
        }
        catch (Exception ex)
        {
            // Swallow — same posture as email verification. The user is created; a missing welcome
            // mail is non-fatal and surfaces in the log for ops.
            _logger.LogError(ex, "Failed to send welcome mail to {Email}", recipientEmail);
        }
    }

    /// <summary>
    /// Only the email and token are validated; organizationName, inviterName and roleLabel are
    /// interpolated as given, so a null value becomes empty text.
    /// </summary>
    public async Task SendOrgInviteAsync(
        string recipientEmail,
        string inviteToken,
        string organizationName,
        string inviterName,
        string roleLabel,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(recipientEmail);
        ArgumentException.ThrowIfNullOrWhiteSpace(inviteToken);

        var baseUrl = _linkResolver.GetAppShellBaseUrl();
        var region = _regionContext.CurrentRegion.ToString().ToLowerInvariant();
        // Unlike the verification link, the escaped token goes into a path segment and the region
        // is the only query parameter.
        var acceptUrl = $"{baseUrl}/invite/{Uri.EscapeDataString(inviteToken)}?region={region}";
        // No recipient name is passed in, so the greeting always uses the part of the address
        // before the '@'.
        var displayName = recipientEmail.Split('@')[0];

        // For inviter "A", organization "B" and role "Admin", the message reads "A invited you to
        // join B on Qualetro as Admin."
        var model = new EmailTemplateModel(
            UserName: displayName,
            Title: $"You're invited to join {organizationName}",
            Message: $"{inviterName} invited you to join {organizationName} on Qualetro as {roleLabel}.",
            ActionUrl: acceptUrl,
            ActionText: "Accept invitation",
            ProjectName: null,
            CreatedAt: DateTime.UtcNow,
            BaseUrl: baseUrl);

        try
        {
            var renderedHtml = await _templateService.RenderTemplateAsync("org.invite_pending", model, cancellationToken);
            var request = new EmailRequest(
                RecipientEmail: recipientEmail,
                RecipientName: displayName,
                Subject: $"You're invited to join {organizationName} on Qualetro",
                HtmlBody: renderedHtml,
                Metadata: new Dictionary<string, string>
                {
                    ["template"] = "org.invite_pending",
                    ["delivery_mode"] = "transactional",
                });

            await _emailService.SendEmailAsync(request, cancellationToken);
            _logger.LogInformation(
                "Organization invite mail dispatched to {Email} for org {Organization}",
                recipientEmail, organizationName);
        }
        catch (Exception ex)
        {
            // Failures are swallowed as in the other sends, so the caller cannot tell whether the
            // invite went out.
            _logger.LogError(ex, "Failed to send organization invite mail to {Email}", recipientEmail);
        }
    }
}
