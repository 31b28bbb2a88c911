/*
 * Loads one scenario run that is not soft-deleted by its public id, without change tracking, and
 * maps it into a detail DTO. If nothing matches, it throws NotFoundException. Step results come
 * ordered by Order, each with its scenario step and test case. Each result's assertion JSON is
 * passed through NormalizeAssertionResultsJson, so readable JSON is rewritten in the DTO's
 * camelCase shape. The run status enum is returned as its lower-case name.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Testing.Application.Queries.GetTestScenarioRunById;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using System.Text.Json;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class GetTestScenarioRunByIdQueryHandler
    : IQueryHandler<GetTestScenarioRunByIdQuery, TestScenarioRunDetailDto>
{
    private readonly TestingDbContext _dbContext;

    public GetTestScenarioRunByIdQueryHandler(TestingDbContext dbContext) => _dbContext = dbContext;

    /// <summary>
    /// Reading ignores letter case in keys, so PascalCase and camelCase stored JSON bind to the
    /// same AssertionResultDto properties. Writing always emits camelCase names.
    /// </summary>
    private static readonly JsonSerializerOptions CamelCaseOptions =
        new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Ensures assertion result JSON has a uniform structure across all run rows by
    /// re-serialising it through the typed DTO. Empty input, input that parses to null,
    /// and input that is not valid JSON are returned unchanged.
    /// </summary>
    internal static string? NormalizeAssertionResultsJson(string? json)
    {
        if (string.IsNullOrEmpty(json))
        {
            return json;
        }

        try
        {
            // The round trip drops keys that AssertionResultDto does not define. A JSON object
            // instead of an array throws JsonException and falls through to the catch. The literal
            // null deserializes to null, so the original string is kept.
            var results = JsonSerializer.Deserialize<List<AssertionResultDto>>(json, CamelCaseOptions);

            return results is null ? json : JsonSerializer.Serialize(results, CamelCaseOptions);
        }
        catch (JsonException)
        {
            return json;
        }
    }

    public async Task<TestScenarioRunDetailDto> Handle(
        GetTestScenarioRunByIdQuery request,
        CancellationToken cancellationToken)
    {
        // The second Include on StepResults reuses the same collection and only adds TestCase
        // loading. The ordering comes from the first Include. AsSplitQuery fetches each related
        // set in its own query.
        var run = await _dbContext.TestScenarioRuns
            .AsNoTracking()
            .Include(r => r.StepResults.OrderBy(sr => sr.Order))
                .ThenInclude(sr => sr.ScenarioStep)
            .Include(r => r.StepResults)
                .ThenInclude(sr => sr.TestCase)
            .AsSplitQuery()
            .FirstOrDefaultAsync(
                r => r.PublicId == request.RunPublicId && !r.IsDeleted,
                cancellationToken);

        if (run is null)
            throw new NotFoundException("Scenario run not found.", "SCENARIO_RUN_NOT_FOUND");

        var stepResultDtos = run.StepResults.Select(sr => new ScenarioStepResultDto(
            sr.PublicId,
            sr.ScenarioStep?.PublicId ?? Guid.Empty,
            sr.TestCase?.PublicId,
            sr.TestCase?.Name,
            sr.Order,
            sr.Passed,
            sr.WasSkipped,
            sr.SkipReason,
            sr.StatusCode,
            sr.StatusText,
            sr.ElapsedMs,
            sr.Error,
            sr.ResponseBody,
            sr.ResponseHeaders,
            NormalizeAssertionResultsJson(sr.AssertionResults),
            sr.ExtractedVariables,
            sr.PreRequestScriptOutput,
            sr.PreRequestScriptError,
            sr.PostResponseScriptOutput,
            sr.PostResponseScriptError,
            sr.ResolvedRequestUrl,
            sr.ResolvedRequestHeaders,
            sr.ResolvedRequestBody,
            sr.ResponseSizeBytes
        )).ToList();

        return new TestScenarioRunDetailDto(
            run.PublicId,
            run.StartedAt,
            run.CompletedAt,
            run.DurationMs,
            run.Status.ToString().ToLowerInvariant(),
            run.TotalSteps,
            run.PassedSteps,
            run.FailedSteps,
            run.SkippedSteps,
            stepResultDtos);
    }
}
