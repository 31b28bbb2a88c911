using System.Text.Json;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Domain.Enums;

namespace Qualetro.Modules.Testing.Infrastructure.Services;

/// <summary>
/// Pure transformation logic to convert TestRun domain entities to TestRunExportDataDto.
/// Testable in isolation without mocking EF Core context.
/// </summary>
public static class TestRunExportDataBuilder
{
    /// <summary>
    /// Case-insensitive matching lets stored JSON with either camelCase or PascalCase property
    /// names bind to the DTOs.
    /// </summary>
    private static readonly JsonSerializerOptions DeserializeOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Converts a TestRun entity with its results into TestRunExportDataDto.
    /// Handles null JSON fields gracefully (e.g., response headers, assertion results).
    /// </summary>
    /// <param name="testRun">Complete TestRun entity with all child results loaded</param>
    /// <returns>Structured export DTO with deserialized result data</returns>
    public static TestRunExportDataDto Build(TestRun testRun)
    {
        // Results are exported in their execution Order, not in load order.
        var orderedResults = testRun.Results.OrderBy(r => r.Order).ToList();

        var resultExportDtos = orderedResults.Select(r =>
            new TestResultExportDto(
                Id: r.PublicId,
                TestCaseName: r.TestCase.Name,
                Order: r.Order,
                Passed: r.Passed,
                StatusCode: r.StatusCode,
                StatusText: r.StatusText,
                ElapsedMs: r.ElapsedMs,
                Error: r.Error,
                ResponseHeaders: DeserializeJson<Dictionary<string, string>>(r.ResponseHeaders),
                ResponseBody: r.ResponseBody,
                AssertionResults: DeserializeJson<List<AssertionResultDto>>(r.AssertionResults),
                ExtractedVariables: DeserializeJson<Dictionary<string, string>>(r.ExtractedVariables),
                PreRequestScriptOutput: DeserializeJson<List<string>>(r.PreRequestScriptOutput),
                PreRequestScriptError: r.PreRequestScriptError,
                PostResponseScriptOutput: DeserializeJson<List<string>>(r.PostResponseScriptOutput),
                PostResponseScriptError: r.PostResponseScriptError
            )).ToList();

        // Status is exported as the lowercased enum name, for example "Completed" becomes
        // "completed".
        return new TestRunExportDataDto(
            Id: testRun.PublicId,
            TestSuiteName: testRun.TestSuite.Name,
            TestSuiteDescription: testRun.TestSuite.Description,
            StartedAt: testRun.StartedAt,
            CompletedAt: testRun.CompletedAt,
            DurationMs: testRun.DurationMs,
            Status: testRun.Status.ToString().ToLowerInvariant(),
            TotalCases: testRun.TotalCases,
            PassedCases: testRun.PassedCases,
            FailedCases: testRun.FailedCases,
            Results: resultExportDtos,
            ExportedAt: DateTime.UtcNow
        );
    }

    /// <summary>
    /// Returns null for null, empty or malformed JSON, so one corrupt stored column does not fail
    /// the whole export.
    /// </summary>
    private static T? DeserializeJson<T>(string? json) where T : class
    {
        if (string.IsNullOrEmpty(json))
            return null;

        try
        {
            return JsonSerializer.Deserialize<T>(json, DeserializeOptions);
        }
        catch
        {
            return null;
        }
    }
}
