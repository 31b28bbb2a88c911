/*
 * Builds one self-contained HTML page that reports a single test run from a TestRunExportDataDto,
 * with its CSS and JavaScript written inline so the page needs no other files. Generate is the
 * only public entry point: it computes the pass rate and status class once, then passes a shared
 * StringBuilder through the header, summary, progress bar, results table and footer writers in
 * page order. Each result row may be followed by a hidden details row made of collapsible
 * sections, and the element ids of those sections are built from the row's position in Results.
 * The embedded script finds those elements by the same ids, so the id patterns in the C# and in
 * the script must stay in step.
 */
using System.Text;
using System.Web;
using Qualetro.Modules.Testing.Contracts.Dtos;

namespace Qualetro.Modules.Testing.Infrastructure.Services;

/// <summary>
/// Holds no instance state: every call to Generate creates its own StringBuilder, and the only
/// field is a constant.
/// </summary>
public static class HtmlReportGenerator
{
    /// <summary>
    /// Number of response-body characters shown before the "Show more" button appears.
    /// AppendResponseBodySection uses it both to cut the preview and to count how many characters
    /// are hidden.
    /// </summary>
    private const int ResponseBodyPreviewLength = 500;

    /// <summary>
    /// Returns the whole page as one string. Text fields such as names, messages, bodies, headers
    /// and variables pass through Encode before they are written, while fixed class names, counts
    /// and formatted numbers are written as they are.
    /// </summary>
    public static string Generate(TestRunExportDataDto data)
    {
        // Every writer below appends to this one builder, so the order of the calls decides the
        // order of the page.
        var sb = new StringBuilder();
        // Computes the percentage from the run totals, not from Results; for example, 7 passed of
        // 8 gives 87.5. The zero check matters because with 0 cases the division would give NaN or
        // infinity, which would appear as odd text in the summary and as an invalid bar width.
        var passRate = data.TotalCases > 0 ? (double)data.PassedCases / data.TotalCases * 100 : 0;
        // Computed once here and passed into the header. The status string is matched exactly, so
        // any other spelling or casing falls back to status-other.
        var statusClass = GetStatusClass(data.Status);

        sb.AppendLine("<!DOCTYPE html>");
        sb.AppendLine("<html lang=\"en\">");
        sb.AppendLine("<head>");
        sb.AppendLine("  <meta charset=\"utf-8\">");
        sb.AppendLine("  <meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">");
        // The suite name appears both in the browser title and in the page heading, and it is
        // encoded in each place.
        sb.AppendLine($"  <title>Test Report - {Encode(data.TestSuiteName)}</title>");
        sb.AppendLine("  <style>");
        // The styles go straight into the head, so the page depends on no external stylesheet.
        sb.AppendLine(GetCssStyles());
        sb.AppendLine("  </style>");
        sb.AppendLine("</head>");
        sb.AppendLine("<body>");

        // These calls run in visual order, top to bottom, because each one only appends to the end
        // of the builder.
        AppendHeader(sb, data, statusClass);
        AppendSummary(sb, data, passRate);
        AppendProgressBar(sb, passRate);
        AppendResults(sb, data);
        AppendFooter(sb, data);

        // The script sits after all the markup. It defines toggleAll, toggleDetail, toggleSection
        // and showFullBody, which the onclick attributes above call by name, so renaming on either
        // side breaks the interactivity.
        sb.AppendLine("  <script>");
        sb.AppendLine(GetJavaScript());
        sb.AppendLine("  </script>");
        sb.AppendLine("</body>");
        sb.AppendLine("</html>");

        return sb.ToString();
    }

    /// <summary>
    /// Writes the branded header with the suite name, an optional description, the uppercased run
    /// status badge, the start time and, when it is known, the total duration.
    /// </summary>
    private static void AppendHeader(StringBuilder sb, TestRunExportDataDto data, string statusClass)
    {
        sb.AppendLine("  <header class=\"report-header\">");
        sb.AppendLine("    <div class=\"brand\">");
        sb.AppendLine("      <svg class=\"brand-logo\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\" width=\"28\" height=\"28\">");
        sb.AppendLine("        <path d=\"M12 2L2 7l10 5 10-5-10-5z\"/><path d=\"M2 17l10 5 10-5\"/><path d=\"M2 12l10 5 10-5\"/>");
        sb.AppendLine("      </svg>");
        sb.AppendLine("      <span class=\"brand-name\">Qualetro</span>");
        sb.AppendLine("      <span class=\"brand-divider\">|</span>");
        sb.AppendLine("      <span class=\"brand-subtitle\">Test Report</span>");
        sb.AppendLine("    </div>");
        sb.AppendLine($"    <h1>{Encode(data.TestSuiteName)}</h1>");

        // A null or empty description is skipped, so no empty paragraph is written.
        if (!string.IsNullOrEmpty(data.TestSuiteDescription))
        {
            sb.AppendLine($"    <p class=\"description\">{Encode(data.TestSuiteDescription)}</p>");
        }

        sb.AppendLine("    <div class=\"meta\">");
        // The class comes from the original status while the visible text is uppercased; for
        // example, "failed" gives class status-failed and text FAILED.
        sb.AppendLine($"      <span class=\"status {statusClass}\">{Encode(data.Status.ToUpperInvariant())}</span>");
        // The "UTC" suffix is literal text and no time-zone conversion happens here, so StartedAt
        // must already hold a UTC time for the label to be right.
        sb.AppendLine($"      <span class=\"date\">{data.StartedAt:yyyy-MM-dd HH:mm:ss} UTC</span>");

        // Without a duration the header leaves this span out, whereas the summary card below still
        // shows "-".
        if (data.DurationMs.HasValue)
        {
            sb.AppendLine($"      <span class=\"date\">{FormatDuration(data.DurationMs)} total</span>");
        }

        sb.AppendLine("    </div>");
        sb.AppendLine("  </header>");
    }

    /// <summary>
    /// Writes five summary cards. The CSS grid expects five, and the narrow-screen rules make the
    /// fifth card span two columns, so adding or removing a card changes the layout.
    /// </summary>
    private static void AppendSummary(StringBuilder sb, TestRunExportDataDto data, double passRate)
    {
        sb.AppendLine("  <section class=\"summary\">");
        sb.AppendLine($"    <div class=\"stat passed\"><span class=\"value\">{data.PassedCases}</span><span class=\"label\">Passed</span></div>");
        sb.AppendLine($"    <div class=\"stat failed\"><span class=\"value\">{data.FailedCases}</span><span class=\"label\">Failed</span></div>");
        sb.AppendLine($"    <div class=\"stat total\"><span class=\"value\">{data.TotalCases}</span><span class=\"label\">Total</span></div>");
        // Uses the same formatter as the header, so a missing duration shows "-" here.
        sb.AppendLine($"    <div class=\"stat duration\"><span class=\"value\">{FormatDuration(data.DurationMs)}</span><span class=\"label\">Duration</span></div>");
        // F1 keeps one decimal; for example, 87.5 shows as "87.5%" and 2 of 3 passed shows as
        // "66.7%".
        sb.AppendLine($"    <div class=\"stat rate\"><span class=\"value\">{passRate:F1}%</span><span class=\"label\">Pass Rate</span></div>");
        sb.AppendLine("  </section>");
    }

    /// <summary>
    /// The inline width is the pass rate. The passed colour fills that share, and the container's
    /// failed-tinted background shows through for the rest; with 0 cases the width is "0.0%".
    /// </summary>
    private static void AppendProgressBar(StringBuilder sb, double passRate)
    {
        sb.AppendLine("  <div class=\"progress-container\">");
        sb.AppendLine($"    <div class=\"progress-bar\" style=\"width: {passRate:F1}%\"></div>");
        sb.AppendLine("  </div>");
    }

    /// <summary>
    /// Builds the results table with a seven-column header. The details row in AppendResultRow
    /// relies on this count when it pairs one empty cell with a colspan of 6.
    /// </summary>
    private static void AppendResults(StringBuilder sb, TestRunExportDataDto data)
    {
        sb.AppendLine("  <section class=\"results\">");
        sb.AppendLine("    <div class=\"results-header\">");
        sb.AppendLine("      <h2>Test Results</h2>");
        // toggleAll keeps its own page-level flag and does not read the rows' current state, so it
        // always alternates between expanding and collapsing every details row.
        sb.AppendLine("      <button class=\"btn-toggle-all\" onclick=\"toggleAll()\">Expand All</button>");
        sb.AppendLine("    </div>");
        sb.AppendLine("    <table>");
        sb.AppendLine("      <thead>");
        sb.AppendLine("        <tr>");
        sb.AppendLine("          <th class=\"col-order\">#</th>");
        sb.AppendLine("          <th class=\"col-name\">Test Case</th>");
        sb.AppendLine("          <th class=\"col-status\">Status</th>");
        sb.AppendLine("          <th class=\"col-http\">HTTP</th>");
        sb.AppendLine("          <th class=\"col-duration\">Duration</th>");
        sb.AppendLine("          <th class=\"col-assertions\">Assertions</th>");
        sb.AppendLine("          <th class=\"col-toggle\"></th>");
        sb.AppendLine("        </tr>");
        sb.AppendLine("      </thead>");
        sb.AppendLine("      <tbody>");

        // The loop index, not result.Order, keys every element id for this row and its sections,
        // so the ids stay unique even if Order values repeat.
        for (var i = 0; i < data.Results.Count; i++)
        {
            AppendResultRow(sb, data.Results[i], i);
        }

        sb.AppendLine("      </tbody>");
        sb.AppendLine("    </table>");
        sb.AppendLine("  </section>");
    }

    /// <summary>
    /// Writes one summary row. When HasDetails reports something to show, it also writes a hidden
    /// details row directly after it that holds the collapsible sections.
    /// </summary>
    private static void AppendResultRow(StringBuilder sb, TestResultExportDto result, int index)
    {
        // Passed is tri-state: true maps to passed, false maps to failed, and null maps to error.
        // The same three-way choice picks both the label and the CSS class.
        var statusName = result.Passed == true ? "passed" : result.Passed == false ? "failed" : "error";
        var statusClass = result.Passed == true ? "result-passed" : result.Passed == false ? "result-failed" : "result-error";
        // A null AssertionResults list counts as 0 of 0, so the column reads "0/0" instead of
        // failing.
        var assertionsPassed = result.AssertionResults?.Count(a => a.Passed) ?? 0;
        var assertionsTotal = result.AssertionResults?.Count ?? 0;
        var hasDetails = HasDetails(result);

        // Only rows that have details get the click handler and the pointer cursor. data-index
        // repeats the loop index used in the ids.
        sb.AppendLine($"        <tr class=\"result-row {statusClass}\" data-index=\"{index}\" {(hasDetails ? $"onclick=\"toggleDetail({index})\" style=\"cursor:pointer\"" : "")}>");
        sb.AppendLine($"          <td class=\"col-order\">{result.Order}</td>");
        sb.AppendLine($"          <td class=\"col-name\">{Encode(result.TestCaseName)}</td>");
        sb.AppendLine($"          <td class=\"col-status\"><span class=\"badge {statusClass}\">{statusName.ToUpperInvariant()}</span></td>");
        // Shows the code and the reason together, for example "404 Not Found". A null StatusText
        // leaves just the code, and a missing code shows "-".
        sb.AppendLine($"          <td class=\"col-http\">{(result.StatusCode.HasValue ? $"{result.StatusCode} {Encode(result.StatusText ?? "")}" : "-")}</td>");
        sb.AppendLine($"          <td class=\"col-duration\">{FormatDuration(result.ElapsedMs)}</td>");
        sb.AppendLine($"          <td class=\"col-assertions\">{assertionsPassed}/{assertionsTotal}</td>");
        // toggleDetail looks up the chevron by the id chevron-{index} to rotate it. Rows without
        // details get an empty cell so the column stays aligned.
        sb.AppendLine($"          <td class=\"col-toggle\">{(hasDetails ? $"<span class=\"chevron\" id=\"chevron-{index}\">&#9654;</span>" : "")}</td>");
        sb.AppendLine("        </tr>");

        // The details row starts hidden through its inline style. toggleDetail and toggleAll
        // switch it to table-row, and the print styles force it visible.
        if (hasDetails)
        {
            sb.AppendLine($"        <tr class=\"details-row\" id=\"detail-{index}\" style=\"display:none\">");
            // This empty cell sits under the # column; together with the colspan of 6, the row
            // spans all seven header columns.
            sb.AppendLine("          <td></td>");
            sb.AppendLine("          <td colspan=\"6\" class=\"details-cell\">");

            // The order of these calls is the order shown in the expanded row. Each writer returns
            // early when its data is absent, so only populated sections appear.
            AppendErrorSection(sb, result);
            AppendPreRequestScriptSection(sb, result, index);
            AppendAssertionSection(sb, result, index);
            AppendPostResponseScriptSection(sb, result, index);
            AppendResponseBodySection(sb, result, index);
            AppendExtractedVariablesSection(sb, result, index);
            AppendResponseHeadersSection(sb, result, index);

            sb.AppendLine("          </td>");
            sb.AppendLine("        </tr>");
        }
    }

    /// <summary>
    /// Writes the result-level error as a plain highlighted box rather than a collapsible section,
    /// so it is visible as soon as the details row opens.
    /// </summary>
    private static void AppendErrorSection(StringBuilder sb, TestResultExportDto result)
    {
        // A null or empty error writes nothing, which matches the Error check in HasDetails.
        if (string.IsNullOrEmpty(result.Error)) return;

        sb.AppendLine($"            <div class=\"error-message\">{Encode(result.Error)}</div>");
    }

    /// <summary>
    /// Writes a collapsible block, closed by default, for the pre-request script's output lines and
    /// its error. The block appears if either one is present.
    /// </summary>
    private static void AppendPreRequestScriptSection(StringBuilder sb, TestResultExportDto result, int index)
    {
        // The property pattern treats a null list and an empty list the same, so a null output
        // list never reaches the loop below.
        var hasOutput = result.PreRequestScriptOutput is { Count: > 0 };
        var hasError = !string.IsNullOrEmpty(result.PreRequestScriptError);

        // Returning here only when both checks fail is why HasDetails must check both pre-request
        // fields.
        if (!hasOutput && !hasError) return;

        sb.AppendLine("            <div class=\"collapsible-section\">");
        sb.AppendLine($"              <div class=\"section-header\" onclick=\"toggleSection('pre-script-{index}')\">");
        sb.AppendLine($"                <span class=\"section-chevron\" id=\"chevron-pre-script-{index}\">&#9654;</span>");
        sb.AppendLine("                <span class=\"section-title\">Pre-Request Script Output</span>");

        // The ERROR badge sits in the header, so the failure is visible while the section is still
        // collapsed.
        if (hasError)
        {
            sb.AppendLine("                <span class=\"badge result-failed\">ERROR</span>");
        }

        sb.AppendLine("              </div>");
        // The body id equals the string passed to toggleSection, and the chevron id is that same
        // string prefixed with "chevron-"; this is how the script finds both elements.
        sb.AppendLine($"              <div class=\"section-body\" id=\"pre-script-{index}\" style=\"display:none\">");

        if (hasOutput)
        {
            // Each line is encoded separately and followed by a newline, which the pre element
            // keeps as a visible line break.
            sb.AppendLine("                <pre class=\"script-output\">");
            // The null-forgiving operator is backed by hasOutput, which is true only for a
            // non-null, non-empty list.
            foreach (var line in result.PreRequestScriptOutput!)
            {
                sb.AppendLine(Encode(line));
            }
            sb.AppendLine("                </pre>");
        }

        // The error box comes after the output, so both can appear together in one section.
        if (hasError)
        {
            sb.AppendLine($"                <div class=\"script-error\">{Encode(result.PreRequestScriptError!)}</div>");
        }

        sb.AppendLine("              </div>");
        sb.AppendLine("            </div>");
    }

    /// <summary>
    /// Writes the assertions table. Unlike the other sections it starts expanded, with no
    /// display:none and a down-pointing chevron, so its rows show as soon as the details row opens.
    /// </summary>
    private static void AppendAssertionSection(StringBuilder sb, TestResultExportDto result, int index)
    {
        // A null or empty assertion list writes nothing, which matches the first condition in
        // HasDetails.
        if (result.AssertionResults is not { Count: > 0 }) return;

        var passed = result.AssertionResults.Count(a => a.Passed);
        var total = result.AssertionResults.Count;
        // This value decides the FAILURES badge; for example, 3 of 4 passed shows "Assertions
        // (3/4)" with the badge, while 4 of 4 shows no badge.
        var allPassed = passed == total;

        sb.AppendLine("            <div class=\"collapsible-section\">");
        sb.AppendLine($"              <div class=\"section-header\" onclick=\"toggleSection('assertions-{index}')\">");
        // Because this body has no inline display value, the first call to toggleSection sees
        // something other than "none" and hides it.
        sb.AppendLine($"                <span class=\"section-chevron\" id=\"chevron-assertions-{index}\">&#9660;</span>");
        sb.AppendLine($"                <span class=\"section-title\">Assertions ({passed}/{total})</span>");

        if (!allPassed)
        {
            sb.AppendLine("                <span class=\"badge result-failed\">FAILURES</span>");
        }

        sb.AppendLine("              </div>");
        sb.AppendLine($"              <div class=\"section-body\" id=\"assertions-{index}\">");
        sb.AppendLine("                <table class=\"assertions-table\">");
        sb.AppendLine("                  <thead><tr><th>Assertion</th><th>Expected</th><th>Actual</th><th>Result</th></tr></thead>");
        sb.AppendLine("                  <tbody>");

        foreach (var assertion in result.AssertionResults)
        {
            var assertionClass = assertion.Passed ? "assertion-passed" : "assertion-failed";
            // Target is optional; when present it is encoded and appended in parentheses after the
            // type and operator.
            var targetSuffix = assertion.Target != null ? $" ({Encode(assertion.Target)})" : "";
            sb.AppendLine($"                    <tr class=\"{assertionClass}\">");
            sb.AppendLine($"                      <td>{Encode(assertion.Type)} {Encode(assertion.Operator)}{targetSuffix}</td>");
            // A missing expected or actual value is shown as "-".
            sb.AppendLine($"                      <td><code>{Encode(assertion.ExpectedValue ?? "-")}</code></td>");
            sb.AppendLine($"                      <td><code>{Encode(assertion.ActualValue ?? "-")}</code></td>");
            sb.AppendLine($"                      <td><span class=\"badge {assertionClass}\">{(assertion.Passed ? "PASS" : "FAIL")}</span></td>");
            sb.AppendLine("                    </tr>");

            // An extra full-width row carries the message, but only for a failed assertion that
            // has one. A passing assertion never shows its message, even when one is set.
            if (!assertion.Passed && !string.IsNullOrEmpty(assertion.ErrorMessage))
            {
                sb.AppendLine($"                    <tr class=\"assertion-error-row\">");
                sb.AppendLine($"                      <td colspan=\"4\" class=\"assertion-error\">{Encode(assertion.ErrorMessage)}</td>");
                sb.AppendLine("                    </tr>");
            }
        }

        sb.AppendLine("                  </tbody>");
        sb.AppendLine("                </table>");
        sb.AppendLine("              </div>");
        sb.AppendLine("            </div>");
    }

    /// <summary>
    /// Follows the same layout and rules as the pre-request section, with ids prefixed post-script-
    /// so the two sections never share an id within one row.
    /// </summary>
    private static void AppendPostResponseScriptSection(StringBuilder sb, TestResultExportDto result, int index)
    {
        var hasOutput = result.PostResponseScriptOutput is { Count: > 0 };
        var hasError = !string.IsNullOrEmpty(result.PostResponseScriptError);

        // Returning here only when both checks fail is why HasDetails must check both
        // post-response fields.
        if (!hasOutput && !hasError) return;

        sb.AppendLine("            <div class=\"collapsible-section\">");
        sb.AppendLine($"              <div class=\"section-header\" onclick=\"toggleSection('post-script-{index}')\">");
        sb.AppendLine($"                <span class=\"section-chevron\" id=\"chevron-post-script-{index}\">&#9654;</span>");
        sb.AppendLine("                <span class=\"section-title\">Post-Response Script Output</span>");

        if (hasError)
        {
            sb.AppendLine("                <span class=\"badge result-failed\">ERROR</span>");
        }

        sb.AppendLine("              </div>");
        sb.AppendLine($"              <div class=\"section-body\" id=\"post-script-{index}\" style=\"display:none\">");

        if (hasOutput)
        {
            sb.AppendLine("                <pre class=\"script-output\">");
            foreach (var line in result.PostResponseScriptOutput!)
            {
                sb.AppendLine(Encode(line));
            }
            sb.AppendLine("                </pre>");
        }

        if (hasError)
        {
            sb.AppendLine($"                <div class=\"script-error\">{Encode(result.PostResponseScriptError!)}</div>");
        }

        sb.AppendLine("              </div>");
        sb.AppendLine("            </div>");
    }

    /// <summary>
    /// Writes the response body section. A body longer than ResponseBodyPreviewLength gets a
    /// preview plus a hidden full copy, so long bodies are embedded in the page twice.
    /// </summary>
    private static void AppendResponseBodySection(StringBuilder sb, TestResultExportDto result, int index)
    {
        // A null or empty body is skipped, which matches the ResponseBody check in HasDetails.
        if (string.IsNullOrEmpty(result.ResponseBody)) return;

        var fullBody = result.ResponseBody;
        // The comparison is strictly greater, so a body of exactly 500 characters is shown whole
        // with no button.
        var isTruncated = fullBody.Length > ResponseBodyPreviewLength;
        // Range slicing keeps the first 500 characters; for example, a 1200-character body gives a
        // 500-character preview and a button that reads "Show more (700 more chars)".
        var previewBody = isTruncated ? fullBody[..ResponseBodyPreviewLength] : fullBody;

        sb.AppendLine("            <div class=\"collapsible-section\">");
        sb.AppendLine($"              <div class=\"section-header\" onclick=\"toggleSection('response-body-{index}')\">");
        sb.AppendLine($"                <span class=\"section-chevron\" id=\"chevron-response-body-{index}\">&#9654;</span>");
        // The title always reports the full length, not the preview length.
        sb.AppendLine($"                <span class=\"section-title\">Response Body ({fullBody.Length} chars)</span>");
        sb.AppendLine("              </div>");
        sb.AppendLine($"              <div class=\"section-body\" id=\"response-body-{index}\" style=\"display:none\">");
        // The preview's id is what showFullBody hides once the full copy is revealed.
        sb.AppendLine($"                <pre class=\"response-body-content\" id=\"response-body-content-{index}\">{Encode(previewBody)}</pre>");

        if (isTruncated)
        {
            sb.AppendLine($"                <button class=\"btn-show-more\" id=\"btn-show-more-{index}\" onclick=\"showFullBody({index})\">Show more ({fullBody.Length - ResponseBodyPreviewLength} more chars)</button>");
            // The full copy stays hidden until showFullBody hides the preview and the button and
            // reveals it. The script has no function that returns to the preview.
            sb.AppendLine($"                <pre class=\"response-body-full\" id=\"response-body-full-{index}\" style=\"display:none\">{Encode(fullBody)}</pre>");
        }

        sb.AppendLine("              </div>");
        sb.AppendLine("            </div>");
    }

    /// <summary>
    /// Lists the variables extracted from the response as name/value rows, with their count in the
    /// section header.
    /// </summary>
    private static void AppendExtractedVariablesSection(StringBuilder sb, TestResultExportDto result, int index)
    {
        // A null or empty collection writes nothing, which matches the ExtractedVariables check in
        // HasDetails.
        if (result.ExtractedVariables is not { Count: > 0 }) return;

        sb.AppendLine("            <div class=\"collapsible-section\">");
        sb.AppendLine($"              <div class=\"section-header\" onclick=\"toggleSection('extracted-vars-{index}')\">");
        sb.AppendLine($"                <span class=\"section-chevron\" id=\"chevron-extracted-vars-{index}\">&#9654;</span>");
        sb.AppendLine($"                <span class=\"section-title\">Extracted Variables ({result.ExtractedVariables.Count})</span>");
        sb.AppendLine("              </div>");
        sb.AppendLine($"              <div class=\"section-body\" id=\"extracted-vars-{index}\" style=\"display:none\">");
        sb.AppendLine("                <table class=\"variables-table\">");
        sb.AppendLine("                  <thead><tr><th>Variable</th><th>Value</th></tr></thead>");
        sb.AppendLine("                  <tbody>");

        // The loop deconstructs each entry into its key and value, and the rows appear in the
        // collection's enumeration order.
        foreach (var (key, value) in result.ExtractedVariables)
        {
            sb.AppendLine($"                    <tr><td><code>{Encode(key)}</code></td><td><code>{Encode(value)}</code></td></tr>");
        }

        sb.AppendLine("                  </tbody>");
        sb.AppendLine("                </table>");
        sb.AppendLine("              </div>");
        sb.AppendLine("            </div>");
    }

    /// <summary>
    /// Uses the same table layout and variables-table styling as the extracted variables, but for
    /// the response headers, with ids prefixed resp-headers-.
    /// </summary>
    private static void AppendResponseHeadersSection(StringBuilder sb, TestResultExportDto result, int index)
    {
        // A null or empty collection writes nothing, which matches the last condition in
        // HasDetails.
        if (result.ResponseHeaders is not { Count: > 0 }) return;

        sb.AppendLine("            <div class=\"collapsible-section\">");
        sb.AppendLine($"              <div class=\"section-header\" onclick=\"toggleSection('resp-headers-{index}')\">");
        sb.AppendLine($"                <span class=\"section-chevron\" id=\"chevron-resp-headers-{index}\">&#9654;</span>");
        sb.AppendLine($"                <span class=\"section-title\">Response Headers ({result.ResponseHeaders.Count})</span>");
        sb.AppendLine("              </div>");
        sb.AppendLine($"              <div class=\"section-body\" id=\"resp-headers-{index}\" style=\"display:none\">");
        sb.AppendLine("                <table class=\"variables-table\">");
        sb.AppendLine("                  <thead><tr><th>Header</th><th>Value</th></tr></thead>");
        sb.AppendLine("                  <tbody>");

        foreach (var (key, value) in result.ResponseHeaders)
        {
            sb.AppendLine($"                    <tr><td><code>{Encode(key)}</code></td><td><code>{Encode(value)}</code></td></tr>");
        }

        sb.AppendLine("                  </tbody>");
        sb.AppendLine("                </table>");
        sb.AppendLine("              </div>");
        sb.AppendLine("            </div>");
    }

    /// <summary>
    /// Writes the branded footer with the export time.
    /// </summary>
    private static void AppendFooter(StringBuilder sb, TestRunExportDataDto data)
    {
        sb.AppendLine("  <footer>");
        sb.AppendLine("    <div class=\"footer-brand\">");
        sb.AppendLine("      <svg class=\"footer-logo\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\" width=\"16\" height=\"16\">");
        sb.AppendLine("        <path d=\"M12 2L2 7l10 5 10-5-10-5z\"/><path d=\"M2 17l10 5 10-5\"/><path d=\"M2 12l10 5 10-5\"/>");
        sb.AppendLine("      </svg>");
        sb.AppendLine("      <span>Qualetro</span>");
        sb.AppendLine("    </div>");
        // The footer stamps ExportedAt, not StartedAt, with the same literal "UTC" suffix and no
        // conversion.
        sb.AppendLine($"    <p>Generated on {data.ExportedAt:yyyy-MM-dd HH:mm:ss} UTC</p>");
        sb.AppendLine("  </footer>");
    }

    /// <summary>
    /// Decides whether a row gets a details row and a click handler.
    /// </summary>
    private static bool HasDetails(TestResultExportDto result)
    {
        // These conditions mirror the early-return checks of the section writers. A section whose
        // data is left out here is dropped for rows that have nothing else, and a condition with
        // no matching section would produce an empty details row.
        return result.AssertionResults is { Count: > 0 }
               || !string.IsNullOrEmpty(result.Error)
               || result.PreRequestScriptOutput is { Count: > 0 }
               || !string.IsNullOrEmpty(result.PreRequestScriptError)
               || result.PostResponseScriptOutput is { Count: > 0 }
               || !string.IsNullOrEmpty(result.PostResponseScriptError)
               || !string.IsNullOrEmpty(result.ResponseBody)
               || result.ExtractedVariables is { Count: > 0 }
               || result.ResponseHeaders is { Count: > 0 };
    }

    /// <summary>
    /// Matches lowercase status strings exactly and case-sensitively. Null and any other value, for
    /// example "Passed" or "running", get status-other and its grey styling.
    /// </summary>
    private static string GetStatusClass(string? status) => status switch
    {
        "passed" => "status-passed",
        "failed" => "status-failed",
        "error" => "status-error",
        _ => "status-other"
    };

    /// <summary>
    /// Formats milliseconds for display: null gives "-", values under one second give whole
    /// milliseconds, and anything larger gives seconds with two decimals.
    /// </summary>
    private static string FormatDuration(long? ms)
    {
        if (!ms.HasValue) return "-";
        // For example, 999 gives "999ms" and 1000 gives "1.00s".
        if (ms < 1000) return $"{ms}ms";
        // Dividing by 1000.0 keeps the fraction, so 1534 gives "1.53s"; integer division would
        // have dropped it to 1.
        return $"{ms / 1000.0:F2}s";
    }

    /// <summary>
    /// Every text value goes through this one helper, so characters such as &lt; and &amp; in test
    /// data display as text instead of being read as markup.
    /// </summary>
    private static string Encode(string? value) => HttpUtility.HtmlEncode(value);

    /// <summary>
    /// The :root variables define a light palette, and the prefers-color-scheme: dark block
    /// overrides the same names, so every rule that uses var() follows the system theme. The print
    /// block forces details rows and section bodies visible with !important, which beats the inline
    /// display:none, and it hides both buttons. The narrow-screen blocks hide the HTTP, assertions
    /// and toggle columns at 768px and the duration column at 480px.
    /// </summary>
    private static string GetCssStyles() =>
        """
        :root {
          --color-passed: #22c55e;
          --color-passed-bg: #dcfce7;
          --color-failed: #ef4444;
          --color-failed-bg: #fee2e2;
          --color-error: #f59e0b;
          --color-error-bg: #fef3c7;
          --color-other: #6b7280;
          --color-other-bg: #f3f4f6;
          --color-bg: #f9fafb;
          --color-surface: #ffffff;
          --color-text: #1f2937;
          --color-text-secondary: #6b7280;
          --color-text-muted: #9ca3af;
          --color-border: #e5e7eb;
          --color-table-header: #f9fafb;
          --color-code-bg: #f3f4f6;
          --color-brand: #6366f1;
          --color-brand-light: #eef2ff;
          --shadow-sm: 0 1px 2px rgba(0,0,0,0.05);
          --shadow-md: 0 1px 3px rgba(0,0,0,0.1), 0 1px 2px rgba(0,0,0,0.06);
          --radius: 0.5rem;
        }

        @media (prefers-color-scheme: dark) {
          :root {
            --color-passed: #4ade80;
            --color-passed-bg: #14532d;
            --color-failed: #f87171;
            --color-failed-bg: #7f1d1d;
            --color-error: #fbbf24;
            --color-error-bg: #78350f;
            --color-other: #9ca3af;
            --color-other-bg: #374151;
            --color-bg: #111827;
            --color-surface: #1f2937;
            --color-text: #f9fafb;
            --color-text-secondary: #d1d5db;
            --color-text-muted: #6b7280;
            --color-border: #374151;
            --color-table-header: #1a2332;
            --color-code-bg: #374151;
            --color-brand: #818cf8;
            --color-brand-light: #1e1b4b;
            --shadow-sm: 0 1px 2px rgba(0,0,0,0.2);
            --shadow-md: 0 1px 3px rgba(0,0,0,0.3), 0 1px 2px rgba(0,0,0,0.2);
          }
        }

        * { box-sizing: border-box; margin: 0; padding: 0; }

        body {
          font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, 'Helvetica Neue', Arial, sans-serif;
          line-height: 1.6;
          color: var(--color-text);
          background: var(--color-bg);
          padding: 1.5rem;
          max-width: 1200px;
          margin: 0 auto;
        }

        /* --- Brand Header --- */
        .brand {
          display: flex;
          align-items: center;
          gap: 0.5rem;
          margin-bottom: 1rem;
          padding-bottom: 0.75rem;
          border-bottom: 1px solid var(--color-border);
        }
        .brand-logo { color: var(--color-brand); flex-shrink: 0; }
        .brand-name { font-weight: 700; font-size: 1.125rem; color: var(--color-brand); }
        .brand-divider { color: var(--color-text-muted); font-weight: 300; }
        .brand-subtitle { color: var(--color-text-secondary); font-size: 0.875rem; }

        /* --- Header --- */
        .report-header {
          background: var(--color-surface);
          padding: 1.5rem 2rem;
          border-radius: var(--radius);
          box-shadow: var(--shadow-md);
          margin-bottom: 1.5rem;
        }
        .report-header h1 {
          font-size: 1.5rem;
          font-weight: 600;
          margin-bottom: 0.5rem;
        }
        .report-header .description {
          color: var(--color-text-secondary);
          margin-bottom: 0.75rem;
        }
        .report-header .meta {
          display: flex;
          align-items: center;
          gap: 1rem;
          flex-wrap: wrap;
        }

        /* --- Status Badges --- */
        .status {
          display: inline-block;
          padding: 0.25rem 0.75rem;
          border-radius: 9999px;
          font-size: 0.75rem;
          font-weight: 600;
          text-transform: uppercase;
          letter-spacing: 0.025em;
        }
        .status-passed { background: var(--color-passed-bg); color: var(--color-passed); }
        .status-failed { background: var(--color-failed-bg); color: var(--color-failed); }
        .status-error { background: var(--color-error-bg); color: var(--color-error); }
        .status-other { background: var(--color-other-bg); color: var(--color-other); }
        .date { color: var(--color-text-secondary); font-size: 0.875rem; }

        /* --- Summary Cards --- */
        .summary {
          display: grid;
          grid-template-columns: repeat(5, 1fr);
          gap: 1rem;
          margin-bottom: 1rem;
        }
        .stat {
          background: var(--color-surface);
          padding: 1rem;
          border-radius: var(--radius);
          box-shadow: var(--shadow-md);
          text-align: center;
        }
        .stat .value { display: block; font-size: 1.5rem; font-weight: 700; }
        .stat .label { display: block; font-size: 0.75rem; color: var(--color-text-secondary); text-transform: uppercase; letter-spacing: 0.05em; margin-top: 0.25rem; }
        .stat.passed .value { color: var(--color-passed); }
        .stat.failed .value { color: var(--color-failed); }

        /* --- Progress Bar --- */
        .progress-container {
          height: 0.5rem;
          background: var(--color-failed-bg);
          border-radius: 9999px;
          overflow: hidden;
          margin-bottom: 1.5rem;
        }
        .progress-bar {
          height: 100%;
          background: var(--color-passed);
          border-radius: 9999px;
          transition: width 0.3s ease;
        }

        /* --- Results Table --- */
        .results {
          background: var(--color-surface);
          border-radius: var(--radius);
          box-shadow: var(--shadow-md);
          overflow: hidden;
        }
        .results-header {
          display: flex;
          justify-content: space-between;
          align-items: center;
          padding: 1rem 1.5rem;
          border-bottom: 1px solid var(--color-border);
        }
        .results-header h2 {
          font-size: 1rem;
          font-weight: 600;
        }
        .btn-toggle-all {
          background: var(--color-code-bg);
          border: 1px solid var(--color-border);
          padding: 0.375rem 0.75rem;
          border-radius: 0.375rem;
          font-size: 0.75rem;
          font-weight: 500;
          cursor: pointer;
          color: var(--color-text-secondary);
          transition: background 0.15s;
        }
        .btn-toggle-all:hover { background: var(--color-border); }

        table { width: 100%; border-collapse: collapse; }
        th, td { padding: 0.75rem 1rem; text-align: left; border-bottom: 1px solid var(--color-border); }
        th {
          background: var(--color-table-header);
          font-size: 0.6875rem;
          font-weight: 600;
          text-transform: uppercase;
          letter-spacing: 0.05em;
          color: var(--color-text-secondary);
        }
        .col-order { width: 3rem; text-align: center; }
        .col-status { width: 6rem; }
        .col-http { width: 8rem; }
        .col-duration { width: 6rem; }
        .col-assertions { width: 6rem; text-align: center; }
        .col-toggle { width: 2rem; text-align: center; }

        .result-row:hover { background: var(--color-table-header); }

        .badge {
          display: inline-block;
          padding: 0.125rem 0.5rem;
          border-radius: 0.25rem;
          font-size: 0.625rem;
          font-weight: 600;
          letter-spacing: 0.025em;
        }
        .result-passed .badge, .assertion-passed .badge { background: var(--color-passed-bg); color: var(--color-passed); }
        .result-failed .badge, .assertion-failed .badge { background: var(--color-failed-bg); color: var(--color-failed); }
        .result-error .badge { background: var(--color-error-bg); color: var(--color-error); }

        /* --- Chevron --- */
        .chevron {
          display: inline-block;
          font-size: 0.625rem;
          color: var(--color-text-muted);
          transition: transform 0.2s ease;
        }
        .chevron.open { transform: rotate(90deg); }
        .section-chevron {
          display: inline-block;
          font-size: 0.625rem;
          color: var(--color-text-muted);
          transition: transform 0.2s ease;
          margin-right: 0.25rem;
        }
        .section-chevron.open { transform: rotate(90deg); }

        /* --- Detail Rows --- */
        .details-row { background: var(--color-table-header); }
        .details-cell { padding: 1rem 1.5rem; }

        /* --- Error --- */
        .error-message {
          background: var(--color-failed-bg);
          color: var(--color-failed);
          padding: 0.75rem 1rem;
          border-radius: 0.375rem;
          font-size: 0.875rem;
          margin-bottom: 0.75rem;
          border-left: 3px solid var(--color-failed);
        }

        /* --- Collapsible Sections --- */
        .collapsible-section {
          margin-bottom: 0.75rem;
          border: 1px solid var(--color-border);
          border-radius: 0.375rem;
          overflow: hidden;
        }
        .section-header {
          display: flex;
          align-items: center;
          gap: 0.5rem;
          padding: 0.5rem 0.75rem;
          background: var(--color-code-bg);
          cursor: pointer;
          user-select: none;
          font-size: 0.8125rem;
          font-weight: 500;
          transition: background 0.15s;
        }
        .section-header:hover { background: var(--color-border); }
        .section-title { flex-grow: 1; }
        .section-body { padding: 0.75rem; }

        /* --- Script Output --- */
        .script-output {
          background: var(--color-code-bg);
          padding: 0.75rem;
          border-radius: 0.25rem;
          font-family: 'SF Mono', 'Fira Code', 'Fira Mono', Menlo, Consolas, monospace;
          font-size: 0.75rem;
          line-height: 1.5;
          white-space: pre-wrap;
          word-break: break-word;
          overflow-x: auto;
          max-height: 300px;
          overflow-y: auto;
        }
        .script-error {
          background: var(--color-failed-bg);
          color: var(--color-failed);
          padding: 0.5rem 0.75rem;
          border-radius: 0.25rem;
          font-size: 0.8125rem;
          margin-top: 0.5rem;
          border-left: 3px solid var(--color-failed);
        }

        /* --- Assertions Table --- */
        .assertions-table {
          font-size: 0.8125rem;
          background: var(--color-surface);
          border-radius: 0.25rem;
          border: 1px solid var(--color-border);
        }
        .assertions-table th { font-size: 0.625rem; }
        .assertions-table code {
          font-family: 'SF Mono', 'Fira Code', 'Fira Mono', Menlo, Consolas, monospace;
          font-size: 0.75rem;
          background: var(--color-code-bg);
          padding: 0.125rem 0.375rem;
          border-radius: 0.125rem;
        }
        .assertion-error-row td { border-bottom: 1px solid var(--color-border); }
        .assertion-error {
          color: var(--color-failed);
          font-size: 0.75rem;
          padding: 0.25rem 0.75rem 0.5rem;
          font-style: italic;
        }

        /* --- Response Body --- */
        .response-body-content, .response-body-full {
          background: var(--color-code-bg);
          padding: 0.75rem;
          border-radius: 0.25rem;
          font-family: 'SF Mono', 'Fira Code', 'Fira Mono', Menlo, Consolas, monospace;
          font-size: 0.75rem;
          line-height: 1.5;
          white-space: pre-wrap;
          word-break: break-word;
          overflow-x: auto;
          max-height: 400px;
          overflow-y: auto;
        }
        .btn-show-more {
          display: inline-block;
          margin-top: 0.5rem;
          background: var(--color-brand-light);
          color: var(--color-brand);
          border: 1px solid var(--color-brand);
          padding: 0.25rem 0.75rem;
          border-radius: 0.25rem;
          font-size: 0.75rem;
          cursor: pointer;
          font-weight: 500;
          transition: background 0.15s;
        }
        .btn-show-more:hover { opacity: 0.8; }

        /* --- Variables Table --- */
        .variables-table {
          font-size: 0.8125rem;
          background: var(--color-surface);
          border-radius: 0.25rem;
          border: 1px solid var(--color-border);
        }
        .variables-table th { font-size: 0.625rem; }
        .variables-table code {
          font-family: 'SF Mono', 'Fira Code', 'Fira Mono', Menlo, Consolas, monospace;
          font-size: 0.75rem;
          background: var(--color-code-bg);
          padding: 0.125rem 0.375rem;
          border-radius: 0.125rem;
        }

        /* --- Footer --- */
        footer {
          margin-top: 2rem;
          text-align: center;
          color: var(--color-text-muted);
          font-size: 0.75rem;
          padding: 1.5rem 0;
          border-top: 1px solid var(--color-border);
        }
        .footer-brand {
          display: flex;
          align-items: center;
          justify-content: center;
          gap: 0.375rem;
          margin-bottom: 0.5rem;
          font-weight: 600;
          color: var(--color-brand);
        }
        .footer-logo { color: var(--color-brand); flex-shrink: 0; }

        /* --- Print --- */
        @media print {
          body { background: white; padding: 0; color: #1f2937; }
          .report-header, .results, .stat { box-shadow: none; border: 1px solid #e5e7eb; background: white; }
          .btn-toggle-all, .btn-show-more { display: none; }
          .details-row { display: table-row !important; }
          .section-body { display: block !important; }
          .collapsible-section { break-inside: avoid; }
        }

        /* --- Responsive --- */
        @media (max-width: 768px) {
          body { padding: 1rem; }
          .summary { grid-template-columns: repeat(2, 1fr); }
          .summary .stat:last-child { grid-column: span 2; }
          .col-http, .col-assertions, .col-toggle { display: none; }
          .report-header { padding: 1rem 1.25rem; }
          .report-header h1 { font-size: 1.25rem; }
          .details-cell { padding: 0.75rem; }
          .results-header { padding: 0.75rem 1rem; }
          th, td { padding: 0.5rem 0.75rem; }
        }

        @media (max-width: 480px) {
          .summary { grid-template-columns: 1fr 1fr; }
          .summary .stat:last-child { grid-column: span 2; }
          .brand-divider, .brand-subtitle { display: none; }
          .col-duration { display: none; }
          .report-header .meta { flex-direction: column; align-items: flex-start; gap: 0.5rem; }
        }
    """;

    /// <summary>
    /// The four functions find elements only by the id patterns written in the C#: detail-N and
    /// chevron-N for rows, the section id and "chevron-" plus that id for sections, and
    /// response-body-content-N, response-body-full-N and btn-show-more-N for bodies. Each one
    /// returns without effect when a needed element is missing. The open class rotates a chevron 90
    /// degrees to mark the expanded state.
    /// </summary>
    private static string GetJavaScript() =>
        """
        function toggleDetail(index) {
          var row = document.getElementById('detail-' + index);
          var chevron = document.getElementById('chevron-' + index);
          if (!row) return;
          if (row.style.display === 'none') {
            row.style.display = 'table-row';
            if (chevron) chevron.classList.add('open');
          } else {
            row.style.display = 'none';
            if (chevron) chevron.classList.remove('open');
          }
        }

        function toggleSection(id) {
          var el = document.getElementById(id);
          var chevron = document.getElementById('chevron-' + id);
          if (!el) return;
          if (el.style.display === 'none') {
            el.style.display = 'block';
            if (chevron) chevron.classList.add('open');
          } else {
            el.style.display = 'none';
            if (chevron) chevron.classList.remove('open');
          }
        }

        function showFullBody(index) {
          var preview = document.getElementById('response-body-content-' + index);
          var full = document.getElementById('response-body-full-' + index);
          var btn = document.getElementById('btn-show-more-' + index);
          if (!preview || !full || !btn) return;
          preview.style.display = 'none';
          full.style.display = 'block';
          btn.style.display = 'none';
        }

        var allExpanded = false;
        function toggleAll() {
          allExpanded = !allExpanded;
          var btn = document.querySelector('.btn-toggle-all');
          if (btn) btn.textContent = allExpanded ? 'Collapse All' : 'Expand All';

          var detailRows = document.querySelectorAll('.details-row');
          var chevrons = document.querySelectorAll('.result-row .chevron');

          detailRows.forEach(function(row) {
            row.style.display = allExpanded ? 'table-row' : 'none';
          });
          chevrons.forEach(function(c) {
            if (allExpanded) { c.classList.add('open'); } else { c.classList.remove('open'); }
          });
        }
    """;
}
