/*
 * Loads a test run read-only with its suite, its results ordered by Order and each result's test
 * case, and checks that the suite's project belongs to the requesting organization. It then turns
 * the run into an export DTO and renders it as HTML, JUnit XML or indented camelCase JSON. A
 * missing run and a run owned by another organization raise the same not-found error and code. The
 * returned DTO carries the content, extension, MIME type and a file name built from the suite name
 * and start time.
 */
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Queries.ExportTestRun;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Enums;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Modules.Testing.Infrastructure.Services;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class ExportTestRunQueryHandler : IQueryHandler<ExportTestRunQuery, TestRunExportResultDto>
{
    private readonly TestingDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public ExportTestRunQueryHandler(TestingDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<TestRunExportResultDto> Handle(ExportTestRunQuery request, CancellationToken cancellationToken)
    {
        // The filtered Include keeps results in Order sequence for every output format, and
        // AsSplitQuery loads the suite and the result collections with separate SQL queries
        // instead of one wide join; soft-deleted runs are excluded.
        var testRun = await _dbContext.TestRuns
            .AsNoTracking()
            .Include(r => r.TestSuite)
            .Include(r => r.Results.OrderBy(res => res.Order))
            .ThenInclude(res => res.TestCase)
            .AsSplitQuery()
            .FirstOrDefaultAsync(r => r.PublicId == request.TestRunPublicId && !r.IsDeleted, cancellationToken);

        if (testRun is null)
        {
            throw new NotFoundException("Test run not found.", "TEST_RUN_NOT_FOUND");
        }

        // Projects live in a different DbContext, so ownership is checked with a second query on
        // the suite's ProjectId rather than through the include above.
        var project = await _projectsDbContext.Projects
            .AsNoTracking()
            .AnyAsync(p => p.Id == testRun.TestSuite.ProjectId && p.OrganizationId == request.OrganizationId, cancellationToken);

        if (!project)
        {
            throw new NotFoundException("Test run not found.", "TEST_RUN_NOT_FOUND");
        }

        var exportData = TestRunExportDataBuilder.Build(testRun);

        string content;
        string contentType;
        string extension;

        // The default branch handles JSON and any format value not listed above.
        switch (request.Format)
        {
            case ReportFormat.Html:
                content = HtmlReportGenerator.Generate(exportData);
                contentType = "text/html";
                extension = "html";
                break;
            case ReportFormat.JUnit:
                content = GenerateJUnitContent(exportData);
                contentType = "application/xml";
                extension = "xml";
                break;
            default:
                content = GenerateJsonContent(exportData);
                contentType = "application/json";
                extension = "json";
                break;
        }

        // Example: suite "Login API" started at some instant gives
        // "test-report-login-api-<yyyy-MM-dd-HHmmss>.json"; the timestamp pattern contains no
        // colons.
        var sanitizedName = SanitizeFileName(testRun.TestSuite.Name);
        var timestamp = testRun.StartedAt.ToString("yyyy-MM-dd-HHmmss");
        var fileName = $"test-report-{sanitizedName}-{timestamp}.{extension}";

        return new TestRunExportResultDto(content, extension, contentType, fileName);
    }

    /// <summary>
    /// Built once and shared by every call, since the options never change.
    /// </summary>
    private static readonly JsonSerializerOptions SerializeOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private static string GenerateJsonContent(TestRunExportDataDto data)
    {
        return JsonSerializer.Serialize(data, SerializeOptions);
    }

    private static string GenerateJUnitContent(TestRunExportDataDto data)
    {
        // A result counts as a failure only when Passed is explicitly false; a null Passed is
        // neither a failure nor an error.
        var failures = data.Results.Count(r => r.Passed == false);
        var errors = data.Results.Count(r => r.Error != null);
        // A null run duration becomes 0; otherwise milliseconds become seconds, for example 1534
        // becomes 1.534.
        var totalTime = (data.DurationMs ?? 0) / 1000.0;

        var testcases = data.Results.Select(result =>
        {
            var testTime = (result.ElapsedMs ?? 0) / 1000.0;
            // InvariantCulture keeps a dot as the decimal separator whatever the server culture;
            // "F3" keeps three decimals.
            var testcase = new XElement("testcase",
                new XAttribute("name", result.TestCaseName),
                new XAttribute("classname", data.TestSuiteName),
                new XAttribute("time", testTime.ToString("F3", System.Globalization.CultureInfo.InvariantCulture))
            );

            // An execution error takes precedence: such a result gets an error element, and the
            // failure element is written only when there is no error.
            if (result.Error != null)
            {
                testcase.Add(new XElement("error",
                    new XAttribute("message", result.Error),
                    new XAttribute("type", "ExecutionError"),
                    result.Error
                ));
            }
            else if (result.Passed == false)
            {
                var message = GetJUnitFailureMessage(result);

                testcase.Add(new XElement("failure",
                    new XAttribute("message", message),
                    new XAttribute("type", "AssertionFailure"),
                    GetJUnitFailureDetails(result)
                ));
            }

            return testcase;
        });

        // There is a single suite, so it and the testsuites root carry the same test, failure,
        // error and time totals; skipped is always 0.
        var testsuite = new XElement("testsuite",
            new XAttribute("name", data.TestSuiteName),
            new XAttribute("tests", data.Results.Count),
            new XAttribute("failures", failures),
            new XAttribute("errors", errors),
            new XAttribute("skipped", 0),
            new XAttribute("time", totalTime.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)),
            new XAttribute("timestamp", data.StartedAt.ToString("yyyy-MM-ddTHH:mm:ssZ")),
            testcases
        );

        var testsuites = new XElement("testsuites",
            new XAttribute("name", "Qualetro Test Run"),
            new XAttribute("tests", data.Results.Count),
            new XAttribute("failures", failures),
            new XAttribute("errors", errors),
            new XAttribute("time", totalTime.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)),
            testsuite
        );

        // XDocument.ToString() leaves out the declaration, which is why it is prepended separately
        // on return.
        var doc = new XDocument(
            new XDeclaration("1.0", "UTF-8", null),
            testsuites
        );

        // The declaration is written as given (UTF-8); a StringWriter would declare UTF-16.
        return doc.Declaration + Environment.NewLine + doc;
    }

    /// <summary>
    /// Example: two failed assertions give "status equals: Failed; body contains: &lt;message&gt;";
    /// a missing or empty list, or one where all assertions passed, gives "Test failed".
    /// </summary>
    private static string GetJUnitFailureMessage(TestResultExportDto result)
    {
        if (result.AssertionResults is null || result.AssertionResults.Count == 0)
        {
            return "Test failed";
        }

        var failedAssertions = result.AssertionResults.Where(a => !a.Passed).ToList();
        if (failedAssertions.Count == 0)
        {
            return "Test failed";
        }

        return string.Join("; ", failedAssertions.Select(a =>
            $"{a.Type} {a.Operator}: {a.ErrorMessage ?? "Failed"}"));
    }

    /// <summary>
    /// The body always starts with the HTTP status line; whenever AssertionResults is not null, the
    /// "Failed Assertions:" header is added even if none failed.
    /// </summary>
    private static string GetJUnitFailureDetails(TestResultExportDto result)
    {
        var details = new StringBuilder();
        details.AppendLine($"HTTP {result.StatusCode} {result.StatusText}");

        if (result.AssertionResults is not null)
        {
            details.AppendLine();
            details.AppendLine("Failed Assertions:");
            foreach (var assertion in result.AssertionResults.Where(a => !a.Passed))
            {
                details.AppendLine($"  - {assertion.Type} {assertion.Operator}");
                if (assertion.ExpectedValue is not null)
                {
                    details.AppendLine($"    Expected: {assertion.ExpectedValue}");
                }
                if (assertion.ActualValue is not null)
                {
                    details.AppendLine($"    Actual: {assertion.ActualValue}");
                }
                if (assertion.ErrorMessage is not null)
                {
                    details.AppendLine($"    Error: {assertion.ErrorMessage}");
                }
            }
        }

        return details.ToString();
    }

    /// <summary>
    /// Example: null gives "-", 850 gives "850ms" and 1500 gives "1.50s", switching units at 1000
    /// ms.
    /// </summary>
    private static string FormatDuration(long? ms)
    {
        if (ms is null)
        {
            return "-";
        }

        if (ms < 1000)
        {
            return $"{ms}ms";
        }

        return $"{ms / 1000.0:F2}s";
    }

    /// <summary>
    /// Every platform-invalid file name character becomes '-', then the name is lowercased and
    /// spaces become '-', so "Login/API Suite" becomes "login-api-suite".
    /// </summary>
    private static string SanitizeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var sanitized = name;
        foreach (var c in invalid)
        {
            sanitized = sanitized.Replace(c, '-');
        }
        return sanitized.ToLowerInvariant().Replace(' ', '-');
    }

}
