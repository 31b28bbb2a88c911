using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Queries.GetTestResultById;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

/// <summary>
/// Returns one test result with its response, assertion results, extracted variables and script
/// output; the JSON columns are read back into their typed shapes.
/// </summary>
public class GetTestResultByIdQueryHandler : IQueryHandler<GetTestResultByIdQuery, TestResultDetailDto>
{
    /// <summary>Stored JSON may use camelCase or PascalCase names.</summary>
    private static readonly JsonSerializerOptions DeserializeOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly TestingDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public GetTestResultByIdQueryHandler(TestingDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<TestResultDetailDto> Handle(GetTestResultByIdQuery request, CancellationToken cancellationToken)
    {
        var result = await _dbContext.TestResults
            .AsNoTracking()
            .Include(r => r.TestRun)
                .ThenInclude(run => run.TestSuite)
            .FirstOrDefaultAsync(r => r.PublicId == request.TestResultPublicId && !r.IsDeleted, cancellationToken);

        if (result == null || result.TestRun == null || result.TestRun.IsDeleted)
            throw new NotFoundException("Test result not found.", "TEST_RESULT_NOT_FOUND");

        // The caller's organization must own the run's project; otherwise the result is reported
        // as not found, the same as a missing one.
        var orgOwnsProject = await _projectsDbContext.Projects
            .AsNoTracking()
            .AnyAsync(p => p.Id == result.TestRun.TestSuite!.ProjectId
                        && p.OrganizationId == request.OrganizationId,
                cancellationToken);

        if (!orgOwnsProject)
            throw new NotFoundException("Test result not found.", "TEST_RESULT_NOT_FOUND");

        // Soft-deleted cases are included for historical accuracy, as in GetTestRunById.
        var testCase = await _dbContext.TestCases
            .AsNoTracking()
            .IgnoreQueryFilters()
            .Where(tc => tc.Id == result.TestCaseId && tc.OrganizationId == request.OrganizationId)
            .Select(tc => new { tc.PublicId, tc.Name, tc.IsDeleted })
            .FirstOrDefaultAsync(cancellationToken);

        return new TestResultDetailDto(
            result.PublicId,
            testCase?.PublicId ?? Guid.Empty,
            testCase != null
                ? (testCase.IsDeleted ? $"{testCase.Name} (deleted)" : testCase.Name)
                : "(deleted)",
            result.Order,
            result.Passed,
            result.StatusCode,
            result.StatusText,
            result.ElapsedMs,
            result.Error,
            DeserializeJson<Dictionary<string, string>>(result.ResponseHeaders),
            result.ResponseBody,
            DeserializeJson<List<AssertionResultDto>>(result.AssertionResults) ?? [],
            DeserializeJson<Dictionary<string, string>>(result.ExtractedVariables) ?? [],
            DeserializeJson<List<string>>(result.PreRequestScriptOutput) ?? [],
            result.PreRequestScriptError,
            DeserializeJson<List<string>>(result.PostResponseScriptOutput) ?? [],
            result.PostResponseScriptError,
            result.CreatedAt,
            result.ResolvedRequestUrl,
            DeserializeJson<Dictionary<string, string>>(result.ResolvedRequestHeaders),
            result.ResolvedRequestBody,
            result.ResponseSizeBytes);
    }

    /// <summary>
    /// Null, empty or malformed JSON gives null, so one corrupt column does not fail the read.
    /// </summary>
    private static T? DeserializeJson<T>(string? json) where T : class
    {
        if (string.IsNullOrEmpty(json))
            return null;

        try
        {
            return JsonSerializer.Deserialize<T>(json, DeserializeOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
