/*
 * Batches pending digest entries into one email per user and category. ProcessDigestQueueAsync
 * loads a capped, oldest-first set of unprocessed entries and resolves all their users in a single
 * identity call. It then groups the entries by user and category, and for each group builds a
 * subject, renders an HTML body, adds unsubscribe headers and sends, marking the group's entries
 * processed afterwards. FormatCategoryName supplies display names and BuildUnsubscribeHeaders the
 * one-click headers, and every processed mark made during the run is saved by one SaveChangesAsync
 * call at the end.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Notifications.Infrastructure.Configuration;
using Qualetro.Modules.Notifications.Infrastructure.Data;

namespace Qualetro.Modules.Notifications.Infrastructure.Services;

public class EmailDigestService : IEmailDigestService
{
    /// <summary>
    /// Caps how many entries one run loads; any beyond this stay unprocessed and, because selection
    /// is oldest first, are picked up by later runs.
    /// </summary>
    private const int MaxEntriesPerRun = 5000;
    private readonly NotificationsDbContext _dbContext;
    private readonly IIdentityModule _identity;
    private readonly IEmailService _emailService;
    private readonly IEmailTemplateService _templateService;
    private readonly IUnsubscribeTokenService _unsubscribeTokenService;
    private readonly IEmailLinkResolver _linkResolver;
    private readonly EmailSettings _emailSettings;
    private readonly ILogger<EmailDigestService> _logger;

    public EmailDigestService(
        NotificationsDbContext dbContext,
        IIdentityModule identity,
        IEmailService emailService,
        IEmailTemplateService templateService,
        IUnsubscribeTokenService unsubscribeTokenService,
        IEmailLinkResolver linkResolver,
        IOptions<EmailSettings> emailSettings,
        ILogger<EmailDigestService> logger)
    {
        _dbContext = dbContext;
        _identity = identity;
        _emailService = emailService;
        _templateService = templateService;
        _unsubscribeTokenService = unsubscribeTokenService;
        _linkResolver = linkResolver;
        _emailSettings = emailSettings.Value;
        _logger = logger;
    }

    public async Task ProcessDigestQueueAsync(CancellationToken ct = default)
    {
        // When digests are disabled the queue is left untouched, so entries keep accumulating
        // until sending is enabled again.
        if (!_emailSettings.Enabled)
        {
            return;
        }

        // Fetch unprocessed entries, oldest first.
        var pendingEntries = await _dbContext.EmailDigestEntries
            .Where(e => !e.IsProcessed)
            .OrderBy(e => e.CreatedAt)
            .Take(MaxEntriesPerRun)
            .ToListAsync(ct);

        // An empty queue skips the identity lookup and the save entirely.
        if (pendingEntries.Count == 0)
        {
            return;
        }

        _logger.LogInformation("Processing {Count} email digest entries", pendingEntries.Count);

        // Group by (UserId, Category)
        var recipientsById = (await _identity.GetUsersByIdsAsync(
                pendingEntries.Select(e => e.UserId).Distinct().ToList(),
                ct))
            .ToDictionary(u => u.Id);
        // The anonymous-type key compares by value, so entries with equal UserId and Category land
        // in one group; groups only span entries loaded in this run.
        var groups = pendingEntries.GroupBy(e => new { e.UserId, e.Category });

        foreach (var group in groups)
        {
            try
            {
                // Groups are sorted oldest first so entries[0] below is the earliest entry and the
                // digest lists events in time order.
                var entries = group.OrderBy(e => e.CreatedAt).ToList();

                // A missing user or empty email marks the entries processed, so they are dropped
                // rather than retried on every run.
                if (!recipientsById.TryGetValue(group.Key.UserId, out var user) || string.IsNullOrEmpty(user.Email))
                {
                    _logger.LogWarning("User {UserId} not found for email digest", group.Key.UserId);
                    foreach (var entry in entries) entry.MarkProcessed();
                    continue;
                }

                // Falls back to the local part of the address, so a user with no Name and an Email
                // beginning "ops@" is greeted as "ops".
                var userName = user.Name ?? user.Email.Split('@')[0];
                var categoryName = FormatCategoryName(group.Key.Category);
                // The unsubscribe URL uses the oldest entry's organization, even though grouping
                // ignores OrganizationId.
                var organizationId = entries[0].OrganizationId;

                // Build subject
                string subject;
                // A single entry uses its own title as the subject. Several entries get a count,
                // e.g. "[Qualetro] 4 updates in Mock Server".
                if (entries.Count == 1)
                {
                    subject = $"[Qualetro] {entries[0].Title}";
                }
                else
                {
                    subject = $"[Qualetro] {entries.Count} updates in {categoryName}";
                }

                var unsubscribeUrl = _unsubscribeTokenService.GenerateUnsubscribeUrl(user.Id, organizationId, group.Key.Category);

                // ActionUrl is a relative path. Prepend the configured app-shell
                // base URL so the digest links render as absolute hrefs.
                var templateModel = new DigestTemplateModel(
                    UserName: userName,
                    CategoryDisplayName: categoryName,
                    Category: group.Key.Category,
                    Entries: entries.Select(e => new DigestEntry(
                        e.Title,
                        e.Message,
                        e.ActorUserName,
                        e.EventType,
                        e.CreatedAt,
                        e.ActionUrl is { Length: > 0 }
                            ? _linkResolver.GetAppShellBaseUrl().TrimEnd('/') + e.ActionUrl
                            : null)).ToList(),
                    BaseUrl: _linkResolver.GetBaseUrl(),
                    UnsubscribeUrl: unsubscribeUrl,
                    RecipientTimeZone: user.PreferredTimeZone);

                var htmlBody = await _templateService.RenderDigestTemplateAsync(templateModel, ct);

                // Null when the unsubscribe URL is empty, so the request then carries no
                // unsubscribe headers.
                var emailHeaders = BuildUnsubscribeHeaders(unsubscribeUrl);

                // Send email
                var emailRequest = new EmailRequest(
                    RecipientEmail: user.Email,
                    RecipientName: userName,
                    Subject: subject,
                    HtmlBody: htmlBody,
                    PlainTextBody: null,
                    Metadata: new Dictionary<string, string>
                    {
                        ["delivery_mode"] = "digest",
                        ["category"] = group.Key.Category,
                        ["event_count"] = entries.Count.ToString()
                    },
                    Headers: emailHeaders,
                    true);

                // If sending throws, control jumps to the catch before any entry is marked,
                // leaving the group pending.
                await _emailService.SendEmailAsync(emailRequest, ct);

                // Mark all entries as processed
                foreach (var entry in entries)
                {
                    // Marking only after a successful send is what makes failed groups eligible
                    // again next run.
                    entry.MarkProcessed();
                }

                _logger.LogInformation("Digest email sent to {Email}: {Count} events in {Category}",
                    user.Email, entries.Count, group.Key.Category);
            }
            catch (Exception ex)
            {
                // Catching per group lets one failing recipient or template not stop the remaining
                // groups.
                _logger.LogError(ex, "Error processing digest for user {UserId} category {Category}",
                    group.Key.UserId, group.Key.Category);
                // Don't mark as processed - will retry next run
            }
        }

        // One save persists the marks from both sent groups and groups skipped for a missing user
        // or email.
        await _dbContext.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Maps known category keys to display names; any other key, such as "billing", is returned
    /// unchanged.
    /// </summary>
    internal static string FormatCategoryName(string category)
    {
        return category switch
        {
            "api_design" => "API Design",
            "testing" => "Testing",
            "project" => "Projects",
            "mock_server" => "Mock Server",
            "style_guide" => "Style Guide",
            "team" => "Team",
            _ => category
        };
    }

    /// <summary>
    /// Returns null for a null or empty URL; otherwise produces the List-Unsubscribe header with
    /// the URL in angle brackets plus the RFC 8058 one-click List-Unsubscribe-Post value.
    /// </summary>
    private static Dictionary<string, string>? BuildUnsubscribeHeaders(string unsubscribeUrl)
    {
        if (string.IsNullOrEmpty(unsubscribeUrl))
        {
            return null;
        }

        return new Dictionary<string, string>
        {
            ["List-Unsubscribe"] = $"<{unsubscribeUrl}>",
            ["List-Unsubscribe-Post"] = "List-Unsubscribe=One-Click"
        };
    }
}
