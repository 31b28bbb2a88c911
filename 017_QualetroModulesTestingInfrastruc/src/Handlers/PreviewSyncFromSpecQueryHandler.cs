/*
 * Builds a read-only preview that compares a test case's stored URL, method and body with the
 * values its linked endpoint's pinned contract would produce. The test case is loaded untracked
 * with its request config and must be linked to an endpoint. Next the environment is resolved, the
 * pinned contract for that endpoint and environment is fetched from the API design module, and the
 * result passes through the baseline guard. Old and new values are then compared, and nothing is
 * written.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.Testing.Application.Queries.PreviewSyncFromSpec;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Modules.Testing.Infrastructure.Services;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class PreviewSyncFromSpecQueryHandler : IQueryHandler<PreviewSyncFromSpecQuery, SyncPreviewDto>
{
    private readonly TestingDbContext _dbContext;
    private readonly IApiDesignModule _apiDesignModule;
    private readonly ITestRequestBodyGenerator _bodyGenerator;
    private readonly ITestEnvironmentResolver _environmentResolver;

    public PreviewSyncFromSpecQueryHandler(
        TestingDbContext dbContext,
        IApiDesignModule apiDesignModule,
        ITestRequestBodyGenerator bodyGenerator,
        ITestEnvironmentResolver environmentResolver)
    {
        _dbContext = dbContext;
        _apiDesignModule = apiDesignModule;
        _bodyGenerator = bodyGenerator;
        _environmentResolver = environmentResolver;
    }

    public async Task<SyncPreviewDto> Handle(PreviewSyncFromSpecQuery request, CancellationToken cancellationToken)
    {
        // Tracking is turned off because nothing is saved, and RequestConfig is included because
        // the old values are read from it. Deleted test cases are treated as missing.
        var testCase = await _dbContext.TestCases
            .AsNoTracking()
            .Include(tc => tc.RequestConfig)
            .FirstOrDefaultAsync(tc => tc.PublicId == request.TestCasePublicId && !tc.IsDeleted, cancellationToken);

        if (testCase == null)
        {
            throw new NotFoundException("Test case not found.", "TEST_CASE_NOT_FOUND");
        }

        if (!testCase.LinkedEndpointId.HasValue)
        {
            throw new ValidationException("Test case is not linked to an endpoint.", "NOT_LINKED");
        }

        // Resolve which environment to use for pinned lookup
        var environmentId = await _environmentResolver.ResolveForTestCaseAsync(
            request.TestCasePublicId, request.EnvironmentPublicId, cancellationToken);

        // The environment id is passed with the endpoint id, so which pinned contract comes back
        // depends on the resolved environment.
        var baseline = await _apiDesignModule.GetPinnedContractForEndpointAsync(
            testCase.LinkedEndpointId.Value, environmentId, cancellationToken);
        // The guard receives the baseline and the snapshot stored on the test case before
        // baseline.Contract is read.
        LinkedBaselineGuard.EnsureSyncable(baseline, testCase.LinkedEndpointSnapshotJson);
        var currentContract = baseline.Contract;

        // When the test case has no RequestConfig, all three old values are null. Any non-null new
        // value then counts as a change.
        var oldUrl = testCase.RequestConfig?.Url;
        var oldMethod = testCase.RequestConfig?.Method;
        var oldBody = testCase.RequestConfig?.Body;

        var newUrl = currentContract.Path;
        var newMethod = currentContract.Method;
        // If the generator returns null, the old body is kept. For example, a null generated body
        // with an old body of "{}" yields "{}", so the body alone reports no change.
        var newBody = _bodyGenerator.Generate(currentContract.RequestBodySchemaJson, currentContract.Method) ?? oldBody;

        // The method is compared ignoring case, so "get" against "GET" is not a change, while URL
        // and body must match exactly. Two nulls compare as equal.
        var hasChanges = !string.Equals(oldUrl, newUrl, StringComparison.Ordinal)
            || !string.Equals(oldMethod, newMethod, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(oldBody, newBody, StringComparison.Ordinal);

        return new SyncPreviewDto(
            oldUrl,
            newUrl,
            oldMethod,
            newMethod,
            oldBody,
            newBody,
            hasChanges);
    }
}
