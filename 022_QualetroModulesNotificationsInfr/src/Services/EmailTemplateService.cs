/*
 * Builds complete HTML email bodies from in-memory string templates. Each public render method
 * first produces an inner content fragment. For most emails that means substituting placeholders
 * into a keyed template; for digests and paid invoices the markup is built directly. The fragment
 * then goes, with a title and an optional unsubscribe URL, to WrapInLayout, which adds the shared
 * page shell, styles and footer. The template dictionary is built once in the constructor and only
 * read afterwards. Recipient times pass through ToRecipientZone and ZoneLabel, which both fall
 * back to UTC for missing or unknown zone ids.
 */
using Microsoft.Extensions.Options;
using Qualetro.Modules.Notifications.Infrastructure.Configuration;
using System.Net;
using System.Text.RegularExpressions;

namespace Qualetro.Modules.Notifications.Infrastructure.Services;

/// <summary>
/// Rendering is entirely synchronous. The Task-returning members wrap finished strings with
/// Task.FromResult, so callers always receive an already completed task.
/// </summary>
public class EmailTemplateService : IEmailTemplateService
{
    /// <summary>
    /// Configuration value read once from IOptions at construction. Only Templates.BaseUrl is used,
    /// for the default footer's preferences link in WrapInLayout.
    /// </summary>
    private readonly EmailSettings _settings;
    /// <summary>
    /// Maps a template key to a raw HTML fragment containing {{Name}} placeholders. It uses the
    /// default string comparer, so keys are case-sensitive: "default" would not find "Default".
    /// </summary>
    private readonly Dictionary<string, string> _templates;

    public EmailTemplateService(IOptions<EmailSettings> settings)
    {
        _settings = settings.Value;
        // Built eagerly for each instance. RenderTemplateAsync and RenderWaitlistConfirmationAsync
        // index it directly by "Default" and "waitlist.confirmation", so both keys must stay
        // present or those calls throw KeyNotFoundException.
        _templates = LoadTemplates();
    }

    /// <summary>
    /// The returned task is already complete when the method returns; all the work happens before
    /// Task.FromResult.
    /// </summary>
    public Task<string> RenderTemplateAsync(string templateName, EmailTemplateModel model, CancellationToken cancellationToken = default)
    {
        // An unknown name falls back to the generic "Default" template instead of failing. For
        // example, "billing.some_new_event" renders as the Title/Message/button layout.
        // GetValueOrDefault goes through a Dictionary lookup, so a null templateName throws
        // ArgumentNullException instead of falling back.
        var template = _templates.GetValueOrDefault(templateName) ?? _templates["Default"];
        var content = RenderTemplate(template, model);
        // The raw model.Title is passed on, and WrapInLayout HTML-encodes it once for the <title>
        // element. The content fragment carries its own separately encoded copy.
        return Task.FromResult(WrapInLayout(content, model.Title, model.UnsubscribeUrl));
    }

    public Task<string> RenderDigestTemplateAsync(DigestTemplateModel model, CancellationToken cancellationToken = default)
    {
        // Digest markup is built directly in code; none of the keyed templates, including
        // "Default", takes part.
        var content = RenderDigestContent(model);
        // With exactly one entry the email is titled after that entry, or empty if its title is
        // null. With three entries in category "Tests" it becomes "3 updates in Tests". An empty
        // Entries list also takes the second branch, giving "0 updates in" plus the category name.
        var title = model.Entries.Count == 1
            ? model.Entries[0].Title ?? ""
            : $"{model.Entries.Count} updates in {model.CategoryDisplayName}";
        // The title is still unencoded here; WrapInLayout encodes it, so encoding it here as well
        // would show entities such as &amp; literally.
        return Task.FromResult(WrapInLayout(content, title, model.UnsubscribeUrl));
    }

    public Task<string> RenderInvoicePaidAsync(InvoicePaidEmailModel model, CancellationToken cancellationToken = default)
    {
        // Invoice content is also assembled in code rather than taken from the template
        // dictionary.
        var content = RenderInvoicePaidContent(model);
        // Built from raw model values because the layout encodes the title. For instance, number
        // "A-17" and amount "12.00 EUR" give "Invoice A-17 — 12.00 EUR".
        var title = "Invoice " + model.InvoiceNumber + " — " + model.FormattedAmount;
        return Task.FromResult(WrapInLayout(content, title, model.UnsubscribeUrl));
    }

    public Task<string> RenderWaitlistConfirmationAsync(EmailTemplateModel model, CancellationToken cancellationToken = default)
    {
        // Uses the indexer rather than the Default fallback, so this key is mandatory. The
        // template's button text comes from {{ActionText}}, which becomes "View Details" if the
        // model leaves it null.
        var content = RenderTemplate(_templates["waitlist.confirmation"], model);
        // Footer deliberately omits the notification-preferences link.
        var footerNotice = "<p>You're receiving this email because you signed up for the Qualetro waitlist.</p>";
        // A non-null footerNotice replaces the entire default notice, preferences link included.
        // The unsubscribe paragraph is still added whenever model.UnsubscribeUrl is non-empty.
        return Task.FromResult(WrapInLayout(content, model.Title, model.UnsubscribeUrl, footerNotice));
    }

    /// <summary>
    /// Static and internal, taking the template text directly, so it can be exercised without
    /// constructing the service. The regex stripping must run before placeholder substitution: both
    /// patterns look for the literal text {{ActionUrl}}, which no longer exists once the Replace
    /// chain has run.
    /// </summary>
    internal static string RenderTemplate(string template, EmailTemplateModel model)
    {
        // Shifts CreatedAt into the recipient zone. For example, 14:30 UTC in a zone currently at
        // UTC+2 becomes 16:30, while a null or unknown zone keeps 14:30.
        var createdInZone = ToRecipientZone(model.CreatedAt, model.RecipientTimeZone);
        // Formats with "f" (long date, short time) in the current culture, followed by the zone
        // label in parentheses. The label uses the same UTC fallback as the conversion, so the
        // value and its label agree. Only the label is encoded; the formatted date goes in as
        // produced.
        var createdAt = $"{createdInZone:f} ({WebUtility.HtmlEncode(ZoneLabel(model.RecipientTimeZone))})";

        // This runs only when ActionUrl is null or empty. First the whole button anchor is cut
        // out, which leaves its wrapping <p style="margin-top: 24px;"> holding only whitespace.
        // Then the second pattern deletes that now-empty paragraph. Reversing the two steps would
        // leave the empty paragraph behind. The second pattern removes every whitespace-only
        // paragraph in the template, not only the button's. Anchors with other hrefs, such as
        // {{BaseUrl}}, survive.
        if (string.IsNullOrEmpty(model.ActionUrl))
        {
            template = ActionButtonPattern.Replace(template, string.Empty);
            template = EmptyParagraphPattern.Replace(template, string.Empty);
        }

        // String.Replace swaps every occurrence. A placeholder missing from a template is a no-op,
        // and any placeholder not handled here stays as literal text in the email. User-facing
        // text values are HTML-encoded. Null Message and ProjectName become empty, and null
        // ActionText becomes "View Details". ActionUrl becomes "#" only when null; an empty string
        // is inserted as-is, but by then its anchors were already removed above.
        return template
            .Replace("{{UserName}}", WebUtility.HtmlEncode(model.UserName))
            .Replace("{{Title}}", WebUtility.HtmlEncode(model.Title))
            .Replace("{{Message}}", WebUtility.HtmlEncode(model.Message ?? string.Empty))
            .Replace("{{ActionUrl}}", model.ActionUrl ?? "#")
            .Replace("{{ActionText}}", WebUtility.HtmlEncode(model.ActionText ?? "View Details"))
            .Replace("{{ProjectName}}", WebUtility.HtmlEncode(model.ProjectName ?? string.Empty))
            .Replace("{{CreatedAt}}", createdAt)
            .Replace("{{BaseUrl}}", model.BaseUrl);
    }

    /// <summary>
    /// Produces the digest's inner fragment: a heading, a count line, and a three-column table of
    /// entries (event, actor, time) followed by a link to the notifications page.
    /// </summary>
    private static string RenderDigestContent(DigestTemplateModel model)
    {
        // Encoded for the content body only. The page title built in RenderDigestTemplateAsync
        // uses the raw name and is encoded once by the layout.
        var categoryName = WebUtility.HtmlEncode(model.CategoryDisplayName);

        // One table row per entry, concatenated in Entries order with no separator. An empty list
        // yields an empty tbody while the header row still renders.
        var entriesHtml = string.Join("", model.Entries.Select(e =>
        {
            var title = WebUtility.HtmlEncode(e.Title);
            var user = WebUtility.HtmlEncode(e.ActorUserName);
            // Shows only the clock time, 24-hour "HH:mm", after converting to the recipient zone.
            // The date is not shown, so entries from different days at the same time look
            // identical.
            var time = ToRecipientZone(e.CreatedAt, model.RecipientTimeZone).ToString("HH:mm");
            // The icon is an HTML character reference and is inserted without encoding so the mail
            // client renders the glyph. Encoding it would display the literal reference text
            // instead.
            var icon = GetEventIcon(e.EventType);
            // The entry URL is encoded for the attribute. When the URL is null or empty, the
            // encoded title appears as plain text instead of a link.
            var titleLink = !string.IsNullOrEmpty(e.ActionUrl)
                ? $"<a href=\"{WebUtility.HtmlEncode(e.ActionUrl)}\" style=\"color: #0F1729; text-decoration: underline;\">{title}</a>"
                : title;

            // This is an interpolated verbatim string: "" produces a quote, and any literal brace
            // added to this markup must be doubled or it will be read as an interpolation hole.
            return $@"<tr>
    <td style=""padding: 12px 16px; border-bottom: 1px solid #EBEAE5; font-size: 14px; color: #0F1729;"">
        {icon} {titleLink}
    </td>
    <td style=""padding: 12px 16px; border-bottom: 1px solid #EBEAE5; font-size: 13px; color: #6B7280; white-space: nowrap;"">
        {user}
    </td>
    <td style=""padding: 12px 16px; border-bottom: 1px solid #EBEAE5; font-size: 13px; color: #6B7280; white-space: nowrap;"">
        {time}
    </td>
</tr>";
        }));

        // Pluralisation is driven by the count: 1 gives "1 update", while 0 or 2 give "0 updates"
        // and "2 updates". The Time column header uses the same zone label as the row conversions.
        // The final link appends "/notifications" to model.BaseUrl, so a BaseUrl ending in "/"
        // produces "//notifications".
        return $@"<h1 style=""font-size: 20px; color: #0F1729; margin: 0 0 8px;"">Activity Summary</h1>
<p style=""color: #6B7280; font-size: 14px; margin: 0 0 24px;"">
    {model.Entries.Count} update{(model.Entries.Count != 1 ? "s" : "")} in <strong>{categoryName}</strong>
</p>
<table style=""width: 100%; border-collapse: collapse; border: 1px solid #EBEAE5; border-radius: 6px;"">
    <thead>
        <tr style=""background: #F2F1EE;"">
            <th style=""padding: 10px 16px; text-align: left; font-size: 12px; font-weight: 600; color: #6B7280; text-transform: uppercase; letter-spacing: 0.05em;"">Event</th>
            <th style=""padding: 10px 16px; text-align: left; font-size: 12px; font-weight: 600; color: #6B7280; text-transform: uppercase; letter-spacing: 0.05em;"">By</th>
            <th style=""padding: 10px 16px; text-align: left; font-size: 12px; font-weight: 600; color: #6B7280; text-transform: uppercase; letter-spacing: 0.05em;"">Time ({WebUtility.HtmlEncode(ZoneLabel(model.RecipientTimeZone))})</th>
        </tr>
    </thead>
    <tbody>
        {entriesHtml}
    </tbody>
</table>
<p style=""margin-top: 24px;"">
    <a href=""{model.BaseUrl}/notifications"" class=""button"">View All Notifications</a>
</p>";
    }

    /// <summary>
    /// Converts a UTC timestamp to the recipient's local time.
    /// Missing or unknown zone ids fall back to UTC.
    /// </summary>
    internal static DateTime ToRecipientZone(DateTime utc, string? timeZoneId)
    {
        // A null, empty or whitespace id skips the lookup and returns the input unchanged,
        // including its Kind.
        if (string.IsNullOrWhiteSpace(timeZoneId))
            return utc;

        try
        {
            // Resolution uses the host's installed time-zone data, so whether a given id is found
            // depends on the machine running the service.
            var zone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
            // SpecifyKind relabels the value as UTC without shifting the clock time. This matters
            // because ConvertTimeFromUtc rejects DateTimeKind.Local input; with the relabel, a
            // Local- or Unspecified-kind value is treated as if it already held UTC.
            return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), zone);
        }
        catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException)
        {
            // Only the not-found and invalid-zone cases fall back to returning the input. Any
            // other exception from the lookup propagates to the caller.
            return utc;
        }
    }

    /// <summary>The zone id to show as a label, or "UTC" when missing/unknown.</summary>
    internal static string ZoneLabel(string? timeZoneId)
        => !string.IsNullOrWhiteSpace(timeZoneId)
           && TimeZoneInfo.TryFindSystemTimeZoneById(timeZoneId, out _)
            ? timeZoneId
            : "UTC";

    /// <summary>
    /// Builds the paid-invoice fragment: a heading, a summary table with a fixed "Paid" badge,
    /// optional invoice and PDF links, and a billing-contact notice.
    /// </summary>
    private static string RenderInvoicePaidContent(InvoicePaidEmailModel model)
    {
        // Customer name, number, amount and issue date are encoded before being interpolated into
        // the markup below.
        var customerName = WebUtility.HtmlEncode(model.CustomerName);
        var invoiceNumber = WebUtility.HtmlEncode(model.InvoiceNumber);
        var totalAmount = WebUtility.HtmlEncode(model.FormattedAmount);
        var issueDate = WebUtility.HtmlEncode(model.IssueDate);

        // Each link is included independently. A missing hosted URL drops the button, and a
        // missing PDF URL drops the download link. With both missing, the paragraph that holds
        // them renders empty, because this path has no regex cleanup like RenderTemplate's.
        var invoiceButton = !string.IsNullOrEmpty(model.HostedInvoiceUrl)
            ? $"<a href=\"{model.HostedInvoiceUrl}\" class=\"button\">View Invoice</a>"
            : "";

        var pdfLink = !string.IsNullOrEmpty(model.InvoicePdfUrl)
            ? $"<a href=\"{model.InvoicePdfUrl}\" style=\"margin-left: 16px; color: #2563eb; font-size: 14px;\">Download PDF</a>"
            : "";

        // The "#" before the invoice number is part of the markup, so a number that already starts
        // with "#" would display it twice.
        return $@"<h1>&#x1F4C4; Invoice paid</h1>
<p>Hi,</p>
<p>A new invoice has been processed for <strong>{customerName}</strong>.</p>
<table style=""border-collapse: collapse; margin: 16px 0; width: 100%;"">
    <tr>
        <td style=""padding: 8px 16px 8px 0; color: #6B7280; font-size: 13px;"">Invoice</td>
        <td style=""padding: 8px 0;""><span class=""code"">#{invoiceNumber}</span></td>
    </tr>
    <tr>
        <td style=""padding: 8px 16px 8px 0; color: #6B7280; font-size: 13px;"">Date</td>
        <td style=""padding: 8px 0;"">{issueDate}</td>
    </tr>
    <tr>
        <td style=""padding: 8px 16px 8px 0; color: #6B7280; font-size: 13px;"">Total</td>
        <td style=""padding: 8px 0;""><strong>{totalAmount}</strong></td>
    </tr>
    <tr>
        <td style=""padding: 8px 16px 8px 0; color: #6B7280; font-size: 13px;"">Status</td>
        <td style=""padding: 8px 0;""><span class=""badge badge-green"">Paid</span></td>
    </tr>
</table>
<p style=""margin-top: 24px;"">
    {invoiceButton}{pdfLink}
</p>
<p style=""color: #6B7280; font-size: 12px; margin-top: 24px;"">You're receiving this because you're listed as a billing contact on Qualetro.</p>";
    }

    /// <summary>
    /// Matches an entire anchor whose href is exactly the placeholder. The doubled backslashes in
    /// the C# string become \{ in the regex, i.e. literal braces. [^&gt;]* on either side of href
    /// allows class and other attributes. The lazy .*? with Singleline lets link text span lines
    /// but stops at the first &lt;/a&gt;, so two buttons are removed one by one instead of
    /// everything between them.
    /// </summary>
    private static readonly Regex ActionButtonPattern = new(
        "<a[^>]*href=\"\\{\\{ActionUrl\\}\\}\"[^>]*>.*?</a>",
        RegexOptions.Compiled | RegexOptions.Singleline);

    /// <summary>
    /// Matches a paragraph of any attributes whose body is only whitespace, newlines included. Both
    /// patterns are static and compiled once, and are shared by all instances. As static field
    /// initialisers, they are ready before any static method uses them, despite being declared
    /// after those methods.
    /// </summary>
    private static readonly Regex EmptyParagraphPattern = new(
        "<p[^>]*>\\s*</p>",
        RegexOptions.Compiled | RegexOptions.Singleline);

    /// <summary>
    /// An instance method only because the default footer reads _settings. The title is encoded
    /// here for &lt;title&gt;. Content is inserted raw because every caller passes HTML it has
    /// already built and encoded.
    /// </summary>
    private string WrapInLayout(string content, string title, string? unsubscribeUrl, string? footerNotice = null)
    {
        // A null or empty URL drops the unsubscribe paragraph entirely rather than rendering a
        // dead link.
        var unsubscribeLink = string.IsNullOrEmpty(unsubscribeUrl)
            ? ""
            : $"<p><a href=\"{unsubscribeUrl}\">Unsubscribe from these emails</a></p>";
        // With no footerNotice, the preferences link is built from the configured BaseUrl, not
        // from the model's BaseUrl. The footer therefore follows configuration even when a model
        // carries a different base URL.
        var notice = footerNotice
            ?? $"<p>You're receiving this email because you have email notifications enabled in Qualetro.</p>\n            <p><a href=\"{_settings.Templates.BaseUrl}/settings/notifications\">Manage notification preferences</a></p>";

        // The CSS braces are written {{ }} because this is an interpolated verbatim string; single
        // braces would be parsed as interpolation holes. The class names defined here, such as
        // button, code and the alert-* and badge-* variants, are the ones used by the template
        // fragments and the invoice markup, so renaming one means changing both places.
        return $@"
<!DOCTYPE html>
<html>
<head>
    <meta charset=""utf-8"">
    <meta name=""viewport"" content=""width=device-width, initial-scale=1.0"">
    <title>{WebUtility.HtmlEncode(title)}</title>
    <style>
        body {{ font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, sans-serif; margin: 0; padding: 0; background-color: #F2F1EE; }}
        .container {{ max-width: 600px; margin: 0 auto; padding: 40px 20px; }}
        .card {{ background: white; border-radius: 8px; padding: 32px; border: 1px solid #EBEAE5; }}
        .logo {{ text-align: center; margin-bottom: 24px; font-size: 24px; font-weight: 800; letter-spacing: -0.5px; color: #171D2B; }}
        .logo-accent {{ color: #287B71; }}
        h1 {{ color: #0F1729; font-size: 20px; margin: 0 0 16px; }}
        p {{ color: #0F1729; font-size: 14px; line-height: 1.6; margin: 0 0 16px; }}
        .button {{ display: inline-block; background: #287B71; color: white !important; padding: 12px 24px; border-radius: 8px; text-decoration: none; font-weight: 600; }}
        .alert-red {{ background: #fef2f2; border: 1px solid #fecaca; border-radius: 8px; padding: 16px; margin: 16px 0; }}
        .alert-green {{ background: #f0fdf4; border: 1px solid #bbf7d0; border-radius: 8px; padding: 16px; margin: 16px 0; }}
        .alert-yellow {{ background: #fffbeb; border: 1px solid #fde68a; border-radius: 8px; padding: 16px; margin: 16px 0; }}
        .alert-blue {{ background: #eff6ff; border: 1px solid #bfdbfe; border-radius: 8px; padding: 16px; margin: 16px 0; }}
        .badge {{ display: inline-block; padding: 2px 8px; border-radius: 4px; font-size: 12px; font-weight: 600; }}
        .badge-red {{ background: #fef2f2; color: #C73838; }}
        .badge-green {{ background: #f0fdf4; color: #219754; }}
        .badge-yellow {{ background: #fffbeb; color: #d97706; }}
        .badge-blue {{ background: #eff6ff; color: #2563eb; }}
        .code {{ background: #F2F1EE; border-radius: 4px; padding: 2px 6px; font-family: 'SF Mono', Monaco, monospace; font-size: 13px; color: #0F1729; }}
        .footer {{ text-align: center; margin-top: 32px; color: #6B7280; font-size: 12px; }}
        .footer a {{ color: #287B71; }}
    </style>
</head>
<body>
    <div class=""container"">
        <div class=""card"">
            <div class=""logo"">route<span class=""logo-accent"">/base</span></div>
            {content}
        </div>
        <div class=""footer"">
            {notice}
            {unsubscribeLink}
            <p>© Qualetro GmbH · <a href=""https://vendor.example"">vendor.example</a></p>
            <p style=""padding-top: 16px;"">
                Qualetro GmbH · Examplestraße 1 · 00000 Sampletown · Germany<br>
                Sitz: Sampletown · Amtsgericht Sampletown, HRB 000000<br>
                Geschäftsführer: Max Mustermann
            </p>
        </div>
    </div>
</body>
</html>";
    }

    /// <summary>
    /// Maps an event type to an HTML character reference for digest rows. Matching is exact and
    /// case-sensitive. Any unlisted value, including every billing.* key, the underscore-style keys
    /// and null, falls to the discard arm's default icon. Several event types share an icon. The
    /// results are markup and must be inserted unencoded.
    /// </summary>
    internal static string GetEventIcon(string eventType)
    {
        return eventType switch
        {
            "test_run.passed" => "&#x2705;",
            "test_run.failed" => "&#x1F534;",
            "test_run.error" => "&#x26A0;&#xFE0F;",
            "test_run.completed" => "&#x2705;",
            "schema_drift.detected" => "&#x26A0;&#xFE0F;",
            "spec.published" => "&#x1F680;",
            "spec.deprecated" => "&#x1F4E6;",
            "spec.breaking_change_detected" => "&#x1F6A8;",
            "endpoint.created" => "&#x2795;",
            "endpoint.updated" => "&#x270F;&#xFE0F;",
            "endpoint.deleted" => "&#x1F5D1;&#xFE0F;",
            "version.created" => "&#x1F4CB;",
            "version.status_changed" => "&#x1F504;",
            "schema.created" => "&#x1F4D0;",
            "schema.updated" => "&#x270F;&#xFE0F;",
            "schema.deleted" => "&#x1F5D1;&#xFE0F;",
            "project.created" => "&#x1F4C1;",
            "project.archived" => "&#x1F4E6;",
            "mock_server.enabled" => "&#x25B6;&#xFE0F;",
            "mock_server.disabled" => "&#x23F8;&#xFE0F;",
            "mock_server.config_changed" => "&#x2699;&#xFE0F;",
            "style_guide.violations_found" => "&#x1F4DD;",
            "style_guide.publish_blocked" => "&#x1F6D1;",
            "style_guide.config_changed" => "&#x2699;&#xFE0F;",
            "team.member_invited" => "&#x1F44B;",
            "team.member_removed" => "&#x1F44B;",
            "team.role_changed" => "&#x1F511;",
            "dependency.breaking_change" => "&#x26A0;&#xFE0F;",
            _ => "&#x1F514;"
        };
    }

    /// <summary>
    /// The fragments are plain verbatim strings, not interpolated, so {{Name}} stays literal text
    /// for RenderTemplate to replace and "" encodes a quote. Two key styles coexist: dotted event
    /// names and underscore names, and only the underscore ones use {{ProjectName}}. Some templates
    /// hard-code their button text, so ActionText only matters where {{ActionText}} appears.
    /// Templates without an {{ActionUrl}} anchor ignore ActionUrl entirely.
    /// </summary>
    private static Dictionary<string, string> LoadTemplates()
    {
        // The indexer-style initializer assigns rather than adds, so a repeated key silently
        // replaces the earlier entry instead of throwing. A new key becomes reachable through
        // RenderTemplateAsync without further registration, but digest rows get a specific icon
        // only if GetEventIcon has a matching arm. The user.welcome_only button links to
        // {{BaseUrl}}, so it is kept even when ActionUrl is empty.
        return new Dictionary<string, string>
        {
            ["test_run.passed"] = @"<h1>&#x2705; Test Suite Passed</h1>
<p>Hi {{UserName}},</p>
<div class=""alert-green"">
    <p style=""margin: 0; color: #219754; font-weight: 600;"">All tests passed</p>
    <p style=""margin: 8px 0 0; color: #0F1729;"">{{Message}}</p>
</div>
<p style=""margin-top: 24px;"">
    <a href=""{{ActionUrl}}"" class=""button"">{{ActionText}}</a>
</p>",

            ["test_run.failed"] = @"<h1>&#x1F534; Test Suite Failed</h1>
<p>Hi {{UserName}},</p>
<div class=""alert-red"">
    <p style=""margin: 0; color: #C73838; font-weight: 600;"">Tests failed</p>
    <p style=""margin: 8px 0 0; color: #0F1729;"">{{Message}}</p>
</div>
<p style=""margin-top: 24px;"">
    <a href=""{{ActionUrl}}"" class=""button"">{{ActionText}}</a>
</p>",

            ["test_run.error"] = @"<h1>&#x26A0;&#xFE0F; Test Run Error</h1>
<p>Hi {{UserName}},</p>
<div class=""alert-red"">
    <p style=""margin: 0; color: #C73838; font-weight: 600;"">Test execution error</p>
    <p style=""margin: 8px 0 0; color: #0F1729;"">{{Message}}</p>
</div>
<p style=""margin-top: 24px;"">
    <a href=""{{ActionUrl}}"" class=""button"">{{ActionText}}</a>
</p>",

            ["test_run.completed"] = @"<h1>&#x2705; Test Run Completed</h1>
<p>Hi {{UserName}},</p>
<p>{{Message}}</p>
<p style=""margin-top: 24px;"">
    <a href=""{{ActionUrl}}"" class=""button"">{{ActionText}}</a>
</p>",

            ["spec.published"] = @"<h1>&#x1F680; Version Published</h1>
<p>Hi {{UserName}},</p>
<div class=""alert-green"">
    <p style=""margin: 0; color: #219754; font-weight: 600;"">{{Title}}</p>
    <p style=""margin: 8px 0 0; color: #0F1729;"">{{Message}}</p>
</div>
<p style=""margin-top: 24px;"">
    <a href=""{{ActionUrl}}"" class=""button"">View Specification</a>
</p>",

            ["spec.deprecated"] = @"<h1>&#x1F4E6; Version Deprecated</h1>
<p>Hi {{UserName}},</p>
<div class=""alert-yellow"">
    <p style=""margin: 0; color: #d97706; font-weight: 600;"">{{Title}}</p>
    <p style=""margin: 8px 0 0; color: #0F1729;"">{{Message}}</p>
    <p style=""margin: 8px 0 0; color: #0F1729;"">Consumers should migrate to a newer version.</p>
</div>
<p style=""margin-top: 24px;"">
    <a href=""{{ActionUrl}}"" class=""button"">View Specification</a>
</p>",

            ["spec.breaking_change_detected"] = @"<h1>&#x1F6A8; Breaking Changes Detected</h1>
<p>Hi {{UserName}},</p>
<div class=""alert-red"">
    <p style=""margin: 0; color: #C73838; font-weight: 600;"">{{Title}}</p>
    <p style=""margin: 8px 0 0; color: #0F1729;"">{{Message}}</p>
</div>
<p style=""margin-top: 24px;"">
    <a href=""{{ActionUrl}}"" class=""button"">Review Changes</a>
</p>",

            ["endpoint.created"] = @"<h1>&#x2795; Endpoint Created</h1>
<p>Hi {{UserName}},</p>
<p>{{Message}}</p>
<p style=""margin-top: 24px;"">
    <a href=""{{ActionUrl}}"" class=""button"">View Endpoint</a>
</p>",

            ["endpoint.updated"] = @"<h1>&#x270F;&#xFE0F; Endpoint Updated</h1>
<p>Hi {{UserName}},</p>
<p>{{Message}}</p>
<p style=""margin-top: 24px;"">
    <a href=""{{ActionUrl}}"" class=""button"">View Endpoint</a>
</p>",

            ["endpoint.deleted"] = @"<h1>&#x1F5D1;&#xFE0F; Endpoint Deleted</h1>
<p>Hi {{UserName}},</p>
<div class=""alert-yellow"">
    <p style=""margin: 0; color: #d97706; font-weight: 600;"">{{Title}}</p>
    <p style=""margin: 8px 0 0; color: #0F1729;"">{{Message}}</p>
</div>
<p style=""margin-top: 24px;"">
    <a href=""{{ActionUrl}}"" class=""button"">View Specification</a>
</p>",

            ["version.created"] = @"<h1>&#x1F4CB; New Version Created</h1>
<p>Hi {{UserName}},</p>
<p>{{Message}}</p>
<p style=""margin-top: 24px;"">
    <a href=""{{ActionUrl}}"" class=""button"">View Version</a>
</p>",

            ["version.status_changed"] = @"<h1>&#x1F504; Version Status Changed</h1>
<p>Hi {{UserName}},</p>
<div class=""alert-blue"">
    <p style=""margin: 0; color: #2563eb; font-weight: 600;"">{{Title}}</p>
    <p style=""margin: 8px 0 0; color: #0F1729;"">{{Message}}</p>
</div>
<p style=""margin-top: 24px;"">
    <a href=""{{ActionUrl}}"" class=""button"">View Version</a>
</p>",

            ["schema.created"] = @"<h1>&#x1F4D0; Schema Created</h1>
<p>Hi {{UserName}},</p>
<p>{{Message}}</p>
<p style=""margin-top: 24px;"">
    <a href=""{{ActionUrl}}"" class=""button"">View Schema</a>
</p>",

            ["schema.updated"] = @"<h1>&#x270F;&#xFE0F; Schema Updated</h1>
<p>Hi {{UserName}},</p>
<p>{{Message}}</p>
<p style=""margin-top: 24px;"">
    <a href=""{{ActionUrl}}"" class=""button"">View Schema</a>
</p>",

            ["schema.deleted"] = @"<h1>&#x1F5D1;&#xFE0F; Schema Deleted</h1>
<p>Hi {{UserName}},</p>
<div class=""alert-yellow"">
    <p style=""margin: 0; color: #d97706; font-weight: 600;"">{{Title}}</p>
    <p style=""margin: 8px 0 0; color: #0F1729;"">{{Message}}</p>
</div>
<p style=""margin-top: 24px;"">
    <a href=""{{ActionUrl}}"" class=""button"">View Specification</a>
</p>",

            ["style_guide.violations_found"] = @"<h1>&#x1F4DD; Style Guide Violations Found</h1>
<p>Hi {{UserName}},</p>
<div class=""alert-yellow"">
    <p style=""margin: 0; color: #d97706; font-weight: 600;"">{{Title}}</p>
    <p style=""margin: 8px 0 0; color: #0F1729;"">{{Message}}</p>
</div>
<p style=""margin-top: 24px;"">
    <a href=""{{ActionUrl}}"" class=""button"">Review Violations</a>
</p>",

            ["style_guide.publish_blocked"] = @"<h1>&#x1F6D1; Publish Blocked</h1>
<p>Hi {{UserName}},</p>
<div class=""alert-red"">
    <p style=""margin: 0; color: #C73838; font-weight: 600;"">Publishing was blocked due to style guide violations.</p>
    <p style=""margin: 8px 0 0; color: #0F1729;"">{{Message}}</p>
</div>
<p style=""margin-top: 24px;"">
    <a href=""{{ActionUrl}}"" class=""button"">Review Violations</a>
</p>",

            ["style_guide.config_changed"] = @"<h1>&#x2699;&#xFE0F; Style Guide Configuration Changed</h1>
<p>Hi {{UserName}},</p>
<p>{{Message}}</p>
<p style=""margin-top: 24px;"">
    <a href=""{{ActionUrl}}"" class=""button"">View Settings</a>
</p>",

            ["project.created"] = @"<h1>&#x1F4C1; New Project Created</h1>
<p>Hi {{UserName}},</p>
<p>{{Message}}</p>
<p style=""margin-top: 24px;"">
    <a href=""{{ActionUrl}}"" class=""button"">View Project</a>
</p>",

            ["project.archived"] = @"<h1>&#x1F4E6; Project Archived</h1>
<p>Hi {{UserName}},</p>
<div class=""alert-yellow"">
    <p style=""margin: 0; color: #d97706; font-weight: 600;"">{{Title}}</p>
    <p style=""margin: 8px 0 0; color: #0F1729;"">{{Message}}</p>
</div>",

            ["team.member_invited"] = @"<h1>&#x1F44B; Team Invitation</h1>
<p>Hi {{UserName}},</p>
<p>{{Message}}</p>
<p style=""margin-top: 24px;"">
    <a href=""{{ActionUrl}}"" class=""button"">View Team</a>
</p>",

            ["team.member_removed"] = @"<h1>&#x1F44B; Team Member Removed</h1>
<p>Hi {{UserName}},</p>
<p>{{Message}}</p>",

            ["team.role_changed"] = @"<h1>&#x1F511; Role Changed</h1>
<p>Hi {{UserName}},</p>
<div class=""alert-blue"">
    <p style=""margin: 0; color: #2563eb; font-weight: 600;"">{{Title}}</p>
    <p style=""margin: 8px 0 0; color: #0F1729;"">{{Message}}</p>
</div>",

            ["mock_server.enabled"] = @"<h1>&#x25B6;&#xFE0F; Mock Server Enabled</h1>
<p>Hi {{UserName}},</p>
<p>{{Message}}</p>
<p style=""margin-top: 24px;"">
    <a href=""{{ActionUrl}}"" class=""button"">View Mock Server</a>
</p>",

            ["mock_server.disabled"] = @"<h1>&#x23F8;&#xFE0F; Mock Server Disabled</h1>
<p>Hi {{UserName}},</p>
<p>{{Message}}</p>",

            ["mock_server.config_changed"] = @"<h1>&#x2699;&#xFE0F; Mock Server Configuration Changed</h1>
<p>Hi {{UserName}},</p>
<p>{{Message}}</p>
<p style=""margin-top: 24px;"">
    <a href=""{{ActionUrl}}"" class=""button"">View Mock Server</a>
</p>",

            ["dependency.breaking_change"] = @"<h1>&#x26A0;&#xFE0F; Breaking Changes May Affect Your Project</h1>
<p>Hi {{UserName}},</p>
<div class=""alert-red"">
    <p style=""margin: 0; color: #C73838; font-weight: 600;"">{{Title}}</p>
    <p style=""margin: 8px 0 0; color: #0F1729;"">{{Message}}</p>
</div>
<p style=""color: #0F1729; font-size: 13px;"">Review the changelog and update your integrations to avoid disruptions.</p>
<p style=""margin-top: 24px;"">
    <a href=""{{ActionUrl}}"" class=""button"">Review Changes</a>
</p>",

            ["billing.trial_started"] = @"<h1>&#x1F389; {{Title}}</h1>
<p>Hi {{UserName}},</p>
<div class=""alert-blue"">
    <p style=""margin: 0; color: #2563eb; font-weight: 600;"">{{Message}}</p>
</div>
<p style=""color: #0F1729; font-size: 13px;"">No credit card required &mdash; explore everything at your own pace.</p>
<p style=""margin-top: 24px;"">
    <a href=""{{ActionUrl}}"" class=""button"">{{ActionText}}</a>
</p>",

            ["billing.trial_expiring"] = @"<h1>&#x23F3; {{Title}}</h1>
<p>Hi {{UserName}},</p>
<div class=""alert-yellow"">
    <p style=""margin: 0; color: #d97706; font-weight: 600;"">{{Message}}</p>
</div>
<p>Subscribe now to keep access to all premium features. Your data and projects are safe &mdash; but some features will be locked on the Free plan.</p>
<p style=""margin-top: 24px;"">
    <a href=""{{ActionUrl}}"" class=""button"">{{ActionText}}</a>
</p>",

            ["billing.trial_expired"] = @"<h1>&#x1F4E6; {{Title}}</h1>
<p>Hi {{UserName}},</p>
<div class=""alert-yellow"">
    <p style=""margin: 0; color: #d97706; font-weight: 600;"">{{Message}}</p>
</div>
<p>Your existing data and projects are safe and accessible. Some features will be limited on the Free plan.</p>
<p>Subscribe anytime to regain full access to all premium features.</p>
<p style=""margin-top: 24px;"">
    <a href=""{{ActionUrl}}"" class=""button"">{{ActionText}}</a>
</p>",

            ["billing.trial_recovery"] = @"<h1>&#x1F44B; {{Title}}</h1>
<p>Hi {{UserName}},</p>
<p>{{Message}}</p>
<p style=""margin-top: 24px;"">
    <a href=""{{ActionUrl}}"" class=""button"">{{ActionText}}</a>
</p>",

            ["billing.payment_failed"] = @"<h1>&#x1F6A8; {{Title}}</h1>
<p>Hi {{UserName}},</p>
<div class=""alert-red"">
    <p style=""margin: 0; color: #C73838; font-weight: 600;"">{{Message}}</p>
</div>
<p>Your existing data will be preserved, but new resource creation may be limited on the Free plan.</p>
<p style=""margin-top: 24px;"">
    <a href=""{{ActionUrl}}"" class=""button"">{{ActionText}}</a>
</p>",

            ["billing.grace_period_reminder"] = @"<h1>&#x26A0;&#xFE0F; {{Title}}</h1>
<p>Hi {{UserName}},</p>
<div class=""alert-yellow"">
    <p style=""margin: 0; color: #d97706; font-weight: 600;"">{{Message}}</p>
</div>
<p>After this date, your organization will be downgraded to the Free plan. Your existing data will be preserved in read-only mode.</p>
<p style=""margin-top: 24px;"">
    <a href=""{{ActionUrl}}"" class=""button"">{{ActionText}}</a>
</p>",

            ["billing.grace_period_expired"] = @"<h1>&#x1F4E6; {{Title}}</h1>
<p>Hi {{UserName}},</p>
<div class=""alert-yellow"">
    <p style=""margin: 0; color: #d97706; font-weight: 600;"">{{Message}}</p>
</div>
<p>Your existing data is preserved and accessible in read-only mode. To resume full access, please update your payment method and resubscribe.</p>
<p style=""margin-top: 24px;"">
    <a href=""{{ActionUrl}}"" class=""button"">{{ActionText}}</a>
</p>",

            ["billing.downgraded"] = @"<h1>&#x1F4E6; {{Title}}</h1>
<p>Hi {{UserName}},</p>
<div class=""alert-blue"">
    <p style=""margin: 0; color: #2563eb; font-weight: 600;"">{{Message}}</p>
</div>
<p>Your existing data is preserved and accessible in read-only mode. You can resubscribe at any time to regain full access.</p>
<p style=""margin-top: 24px;"">
    <a href=""{{ActionUrl}}"" class=""button"">{{ActionText}}</a>
</p>",

            ["test_failed"] = @"<h1>&#x1F534; Test Suite Failed</h1>
<p>Hi {{UserName}},</p>
<p>A test suite has failed in <strong>{{ProjectName}}</strong>.</p>
<p>{{Message}}</p>
<p style=""margin-top: 24px;"">
    <a href=""{{ActionUrl}}"" class=""button"">{{ActionText}}</a>
</p>",

            ["test_passed"] = @"<h1>&#x2705; Test Suite Passed</h1>
<p>Hi {{UserName}},</p>
<p>All tests passed in <strong>{{ProjectName}}</strong>.</p>
<p>{{Message}}</p>
<p style=""margin-top: 24px;"">
    <a href=""{{ActionUrl}}"" class=""button"">{{ActionText}}</a>
</p>",

            ["version_published"] = @"<h1>&#x1F680; New Version Published</h1>
<p>Hi {{UserName}},</p>
<p>A new version has been published in <strong>{{ProjectName}}</strong>.</p>
<p>{{Message}}</p>
<p style=""margin-top: 24px;"">
    <a href=""{{ActionUrl}}"" class=""button"">{{ActionText}}</a>
</p>",

            ["endpoint_added"] = @"<h1>&#x2795; New Endpoint Added</h1>
<p>Hi {{UserName}},</p>
<p>A new endpoint has been added to <strong>{{ProjectName}}</strong>.</p>
<p>{{Message}}</p>
<p style=""margin-top: 24px;"">
    <a href=""{{ActionUrl}}"" class=""button"">{{ActionText}}</a>
</p>",

            ["spec_imported"] = @"<h1>&#x1F4C4; Spec Imported</h1>
<p>Hi {{UserName}},</p>
<p>An OpenAPI specification has been imported to <strong>{{ProjectName}}</strong>.</p>
<p>{{Message}}</p>
<p style=""margin-top: 24px;"">
    <a href=""{{ActionUrl}}"" class=""button"">{{ActionText}}</a>
</p>",

            ["mock_server_error"] = @"<h1>&#x26A0;&#xFE0F; Mock Server Error</h1>
<p>Hi {{UserName}},</p>
<p>The mock server encountered an error in <strong>{{ProjectName}}</strong>.</p>
<p>{{Message}}</p>
<p style=""margin-top: 24px;"">
    <a href=""{{ActionUrl}}"" class=""button"">{{ActionText}}</a>
</p>",

            ["user.welcome_verify_required"] = @"<h1>Welcome to Qualetro &#x1F44B;</h1>
<p>Hi {{UserName}},</p>
<p>Glad you're here. Qualetro is your workspace for designing, documenting, testing, and mocking APIs — all in one place.</p>

<div class=""alert-yellow"">
    <p style=""margin:0; font-weight:600; color:#0F1729;"">First, please confirm your email</p>
    <p style=""margin:8px 0 0; color:#0F1729;"">Click the button below to verify your address. The link works once and expires in 24 hours.</p>
</div>

<p style=""text-align:center; margin: 24px 0;"">
    <a href=""{{ActionUrl}}"" class=""button"">Verify email address</a>
</p>

<h1 style=""margin-top: 32px; font-size: 16px;"">Get started in a few minutes</h1>

<div style=""border-left: 3px solid #EBEAE5; padding-left: 16px; margin: 16px 0;"">
    <p style=""margin:0; font-weight: 600; color: #0F1729;"">Import your first OpenAPI spec</p>
    <p style=""margin: 4px 0 0;"">Drop in a file or paste a URL — Qualetro builds an editable workspace, interactive docs, and a live mock server around it.</p>
</div>

<div style=""border-left: 3px solid #EBEAE5; padding-left: 16px; margin: 16px 0;"">
    <p style=""margin:0; font-weight: 600; color: #0F1729;"">Set up a mock server</p>
    <p style=""margin: 4px 0 0;"">Smart mocks straight from your spec, ready for your frontend in seconds — with response variation and deterministic fakes.</p>
</div>

<div style=""border-left: 3px solid #EBEAE5; padding-left: 16px; margin: 16px 0;"">
    <p style=""margin:0; font-weight: 600; color: #0F1729;"">Invite your team</p>
    <p style=""margin: 4px 0 0;"">Role-based access out of the box. Bring teammates to collaborate on specs, tests, and documentation.</p>
</div>

<p style=""color: #6B7280; font-size: 13px; margin-top: 32px;"">
    Questions or stuck somewhere? Just reply to this email — a real person reads every response.
</p>",

            ["user.welcome_only"] = @"<h1>Welcome to Qualetro &#x1F44B;</h1>
<p>Hi {{UserName}},</p>
<p>Glad you're here. Qualetro is your workspace for designing, documenting, testing, and mocking APIs — all in one place.</p>

<h1 style=""margin-top: 32px; font-size: 16px;"">Get started in a few minutes</h1>

<div style=""border-left: 3px solid #EBEAE5; padding-left: 16px; margin: 16px 0;"">
    <p style=""margin:0; font-weight: 600; color: #0F1729;"">Import your first OpenAPI spec</p>
    <p style=""margin: 4px 0 0;"">Drop in a file or paste a URL — Qualetro builds an editable workspace, interactive docs, and a live mock server around it.</p>
</div>

<div style=""border-left: 3px solid #EBEAE5; padding-left: 16px; margin: 16px 0;"">
    <p style=""margin:0; font-weight: 600; color: #0F1729;"">Set up a mock server</p>
    <p style=""margin: 4px 0 0;"">Smart mocks straight from your spec, ready for your frontend in seconds — with response variation and deterministic fakes.</p>
</div>

<div style=""border-left: 3px solid #EBEAE5; padding-left: 16px; margin: 16px 0;"">
    <p style=""margin:0; font-weight: 600; color: #0F1729;"">Invite your team</p>
    <p style=""margin: 4px 0 0;"">Role-based access out of the box. Bring teammates to collaborate on specs, tests, and documentation.</p>
</div>

<p style=""text-align:center; margin: 24px 0;"">
    <a href=""{{BaseUrl}}"" class=""button"">Open Qualetro</a>
</p>

<p style=""color: #6B7280; font-size: 13px; margin-top: 32px;"">
    Questions or stuck somewhere? Just reply to this email — a real person reads every response.
</p>",

            ["user.email_verification_requested"] = @"<h1>Verify your email</h1>
<p>Hi {{UserName}},</p>
<p>Please confirm your email address to activate your Qualetro account. The link below is valid for 24 hours and works once.</p>
<p style=""margin-top: 24px;"">
    <a href=""{{ActionUrl}}"" class=""button"">Verify email address</a>
</p>
<p style=""color: #6B7280; font-size: 13px; margin-top: 32px;"">If you didn't create a Qualetro account, you can ignore this email.</p>",

            ["waitlist.confirmation"] = @"<h1>Confirm your spot on the Qualetro waitlist</h1>
<p>Thanks for your interest in Qualetro. Please confirm your email to join the waitlist &mdash; we'll let you know the moment we launch.</p>
<p style=""margin-top: 24px;"">
    <a href=""{{ActionUrl}}"" class=""button"">{{ActionText}}</a>
</p>
<p style=""color: #6B7280; font-size: 13px; margin-top: 32px;"">If you didn't request this, you can safely ignore this email.</p>",

            ["org.invite_pending"] = @"<h1>You're invited to Qualetro &#x1F44B;</h1>
<p>Hi {{UserName}},</p>
<p>{{Message}}</p>
<p>Qualetro is the workspace for designing, documenting, testing, and mocking APIs. Accept the invitation to join your team.</p>
<p style=""text-align:center; margin: 24px 0;"">
    <a href=""{{ActionUrl}}"" class=""button"">{{ActionText}}</a>
</p>
<p style=""color: #6B7280; font-size: 13px; margin-top: 32px;"">This invitation link works once and expires in 7 days. If you didn't expect this invitation, you can safely ignore this email.</p>",

            ["Default"] = @"<h1>{{Title}}</h1>
<p>Hi {{UserName}},</p>
<p>{{Message}}</p>
<p style=""margin-top: 24px;"">
    <a href=""{{ActionUrl}}"" class=""button"">{{ActionText}}</a>
</p>"
        };
    }
}
