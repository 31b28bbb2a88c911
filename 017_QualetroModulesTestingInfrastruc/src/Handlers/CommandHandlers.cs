/*
 * Three command handlers for the testing module. Two of them delete entities: they look the entity
 * up, throw NotFoundException when it is absent, call Delete with the acting user's id and persist
 * with one SaveChangesAsync call. The third runs one test case from start to finish. It gathers
 * environment variables, the spec base path, caller runtime variables, fixtures and the first
 * data-set row, then prepares the request, applies auth, sends it through the HTTP proxy, runs the
 * post-response script, evaluates assertions, optionally captures the body into a fixture and
 * builds the result. The same runtimeVariables dictionary goes to the preparation, script,
 * evaluation and result steps, so any value a step writes is visible to the steps after it.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.Projects.Contracts.Dtos;
using Qualetro.Modules.Projects.Application.Queries.GetEnvironmentVariables;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Infrastructure.Services;
using Qualetro.Modules.Testing.Infrastructure.Services.Fixtures;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Qualetro.Shared.Security;
using System.Net;
using System.Text.Json;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

// DeleteTestSuiteFolder: resolves project PublicId -> internal long (scoped to the organization), finds the folder in that project.
// If not found throws NotFoundException. Re-parents child folders and child suites to the folder's parent
// and marks them modified by request.ModifierUserId. Then soft-deletes the folder. SaveChangesAsync. No result.
public class DeleteTestSuiteFolderCommandHandler : ICommandHandler<Application.Commands.DeleteTestSuiteFolder.DeleteTestSuiteFolderCommand>

{
    /// <summary>
    /// Holds folders and suites; every query and save for this command goes through it.
    /// </summary>
    private readonly TestingDbContext _dbContext;
    /// <summary>
    /// Used only to turn the project's public id into its internal key.
    /// </summary>
    private readonly ProjectsDbContext _projectsDbContext;

    public DeleteTestSuiteFolderCommandHandler(TestingDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task Handle(Application.Commands.DeleteTestSuiteFolder.DeleteTestSuiteFolderCommand request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // The filter also requires the resolved project id, so a folder id that belongs to another
        // project gives the same NotFoundException as an unknown one.
        var folder = await _dbContext.TestSuiteFolders
            .FirstOrDefaultAsync(f => f.PublicId == request.FolderPublicId && f.ProjectId == projectId, cancellationToken);
        if (folder is null) throw new NotFoundException("Folder not found.", "TEST_SUITE_FOLDER_NOT_FOUND");

        // Re-parent child folders to the deleted folder's parent
        var childFolders = await _dbContext.TestSuiteFolders
            .Where(f => f.ParentFolderId == folder.Id)
            .ToListAsync(cancellationToken);
        // Only direct children move; grandchildren keep their own parents, so the subtree rises
        // one level intact. For example, deleting B in A > B > C moves C under A, while C's
        // children stay under C.
        foreach (var child in childFolders)
        {
            child.MoveTo(folder.ParentFolderId);
            child.SetModified(request.ModifierUserId);
        }

        // Re-parent child suites to the folder's parent
        var childSuites = await _dbContext.TestSuites
            .Where(s => s.TestSuiteFolderId == folder.Id)
            .ToListAsync(cancellationToken);
        foreach (var suite in childSuites)
        {
            suite.MoveToFolder(folder.ParentFolderId);
            suite.SetModified(request.ModifierUserId);
        }

        // The folder is marked deleted only after its children are detached, and the one
        // SaveChangesAsync call writes the moves and the delete together.
        folder.Delete(request.ModifierUserId);
        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}

/// <summary>
/// Deletes a suite together with its test cases; the lookup uses only the suite's public id.
/// </summary>
public class DeleteTestSuiteCommandHandler : ICommandHandler<Application.Commands.DeleteTestSuite.DeleteTestSuiteCommand>
{
    private readonly TestingDbContext _dbContext;

    public DeleteTestSuiteCommandHandler(TestingDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task Handle(Application.Commands.DeleteTestSuite.DeleteTestSuiteCommand request, CancellationToken cancellationToken)
    {
        // The Include is needed because the loop below walks suite.TestCases; without it this
        // query would not load that collection and the cases would be left undeleted.
        var suite = await _dbContext.TestSuites
            .Include(s => s.TestCases)
            .FirstOrDefaultAsync(s => s.PublicId == request.TestSuitePublicId, cancellationToken);

        if (suite is null) throw new NotFoundException("Test suite not found.", "TEST_SUITE_NOT_FOUND");

        foreach (var tc in suite.TestCases)
            tc.Delete(request.DeleterUserId);

        suite.Delete(request.DeleterUserId);
        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}

// Handler for test-case execution (including DataVariables for data sets)
public class ExecuteTestCaseCommandHandler : ICommandHandler<Application.Commands.ExecuteTestCase.ExecuteTestCaseCommand, TestCaseExecutionResultDto>
{
    private readonly MediatR.IMediator _mediator;
    private readonly IHttpProxyService _httpProxyService;
    private readonly IApiDesignModule _apiDesignModule;
    private readonly ITestAuthApplicationService _testAuthApplicationService;
    private readonly IReadOnlyEnvironmentGuardResolver _readOnlyGuardResolver;
    private readonly IFixtureResolverService _fixtureResolverService;
    private readonly ITestRequestPreparationService _requestPreparationService;
    private readonly TestingDbContext _dbContext;
    /// <summary>
    /// Used when the request config has no TimeoutMs.
    /// </summary>
    private const int DefaultTimeoutSeconds = 30;

    public ExecuteTestCaseCommandHandler(
        MediatR.IMediator mediator,
        IHttpProxyService httpProxyService,
        IApiDesignModule apiDesignModule,
        ITestAuthApplicationService testAuthApplicationService,
        IReadOnlyEnvironmentGuardResolver readOnlyGuardResolver,
        IFixtureResolverService fixtureResolverService,
        ITestRequestPreparationService requestPreparationService,
        TestingDbContext dbContext)
    {
        _mediator = mediator;
        _httpProxyService = httpProxyService;
        _apiDesignModule = apiDesignModule;
        _testAuthApplicationService = testAuthApplicationService;
        _readOnlyGuardResolver = readOnlyGuardResolver;
        _fixtureResolverService = fixtureResolverService;
        _requestPreparationService = requestPreparationService;
        _dbContext = dbContext;
    }

    public async Task<TestCaseExecutionResultDto> Handle(Application.Commands.ExecuteTestCase.ExecuteTestCaseCommand request, CancellationToken cancellationToken)
    {
        // The returned test case is used throughout, including its TestSuite navigation for the
        // project id and its suite id for the data-set filter.
        var testCase = await _requestPreparationService.LoadValidatedTestCaseAsync(request.ProjectPublicId, request.TestCasePublicId, request.OrganizationId, cancellationToken);
        // Resolved once, before anything is sent, and passed to both the auth step and the proxy
        // call.
        var readOnlyTarget = await _readOnlyGuardResolver.ResolveAsync(request.OrganizationId, request.ProjectPublicId, request.EnvironmentPublicId, cancellationToken);

        // Load environment variables if an environment is selected
        IReadOnlyList<EnvironmentVariableDto> variables = Array.Empty<EnvironmentVariableDto>();
        // Without an environment the list stays empty rather than null, so the later steps always
        // get a collection.
        if (request.EnvironmentPublicId.HasValue)
        {
            variables = await _mediator.Send(
                new Qualetro.Modules.Projects.Application.Queries.GetEnvironmentVariables.GetEnvironmentVariablesQuery(
                    request.ProjectPublicId, request.EnvironmentPublicId.Value, request.UserId,
                    IncludeSecrets: true, InjectBaseUrl: true), cancellationToken);
        }

        // Resolve spec base path for {{$base_path}}
        string? specBasePath = testCase.LinkedEndpointId.HasValue
            ? await _apiDesignModule.GetSpecBasePathByEndpointIdAsync(testCase.LinkedEndpointId.Value, cancellationToken)
            : null;

        // Build a mutable runtime variable bag, seeded with a copy of any caller-supplied values.
        var runtimeVariables = request.RuntimeVariables != null
            ? new Dictionary<string, string>(request.RuntimeVariables)
            : new Dictionary<string, string>();

        // Load fixtures: declared on the test case → fallback to suite-level defaults.
        var fixtureScope = Qualetro.Modules.Testing.Infrastructure.Services.Fixtures.FixtureScope.Parse(
            testCase.FixtureScopeJson ?? testCase.TestSuite?.FixtureScopeJson);
        // This cache lives for the rest of the call; fixture references in the request and
        // assertions read from it, and the inline capture below writes into it.
        var fixtureCache = await _fixtureResolverService.LoadFixturesAsync(
            testCase.TestSuite.ProjectId, fixtureScope, cancellationToken);

        // Load the first row of the requested data set as data variables.
        IReadOnlyDictionary<string, string>? dataVariables = null;
        if (request.DataSetPublicId.HasValue)
        {
            // This read does not track entities. The data set must be undeleted and belong to the
            // test case's own suite, so an id from another suite is reported as not found.
            var dataSet = await _dbContext.TestDataSets.AsNoTracking()
                .FirstOrDefaultAsync(ds => ds.PublicId == request.DataSetPublicId.Value
                    && !ds.IsDeleted
                    && ds.TestSuiteId == testCase.TestSuiteId, cancellationToken);
            if (dataSet is null)
                throw new NotFoundException("Test data set not found.", "TEST_DATA_SET_NOT_FOUND");

            // A JSON null in either column gives an empty array, which leaves dataVariables null.
            var columns = JsonSerializer.Deserialize<string[]>(dataSet.ColumnsJson) ?? Array.Empty<string>();
            var rows = JsonSerializer.Deserialize<string[][]>(dataSet.RowsJson) ?? Array.Empty<string[]>();
            // Only the first row is used; a data set with zero rows leaves dataVariables null.
            if (rows.Length > 0)
            {
                var firstRow = rows[0];
                // Keys are matched case-insensitively, so two columns that differ only in case
                // collapse into one entry, and the later column wins.
                var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Pairs stop at the shorter of the column and row arrays. For example, columns
                // [id, name, email] with row ["1", "a"] give {id: "1", name: "a"}, and email is
                // absent.
                for (int i = 0; i < columns.Length && i < firstRow.Length; i++)
                    map[columns[i]] = firstRow[i];
                dataVariables = map;
            }
        }

        // Prepare URL, body, headers, pre-request scripts + bindings
        var prepared = _requestPreparationService.PrepareRequest(testCase, variables, runtimeVariables, fixtureCache, resolveRelativeUrlAgainstBaseUrl: true, dataVariables, specBasePath);
        // A preparation failure returns at once, before auth is applied or any request is sent.
        if (prepared.FailureResult != null)
            return prepared.FailureResult;

        var resolvedUrl = prepared.ResolvedUrl;
        var resolvedBody = prepared.ResolvedBody;
        var resolvedHeaders = prepared.ResolvedHeaders;

        // Extract timeout from request config
        var requestConfig = testCase.RequestConfig;
        // Integer division truncates: a TimeoutMs of 2500 gives 2 seconds, and any value below
        // 1000 gives 0.
        int timeoutSeconds = requestConfig.TimeoutMs.HasValue
            ? requestConfig.TimeoutMs.Value / 1000
            : DefaultTimeoutSeconds;

        // Apply auth (including NTLM)
        NetworkCredential? ntlmCredentials = null;
        // The auth result replaces the prepared headers and URL, and it supplies NTLM credentials
        // when they apply.
        try
        {
            var auth = await _testAuthApplicationService.ResolveAndApplyAsync(new TestAuthApplicationContext(
                testCase.Id,
                requestConfig.Method,
                resolvedUrl,
                resolvedBody,
                requestConfig.ContentType,
                resolvedHeaders,
                request.AuthConfigOverride,
                request.EnvironmentPublicId,
                request.ProjectPublicId,
                request.UserId,
                timeoutSeconds,
                readOnlyTarget), cancellationToken);

            resolvedHeaders = auth.Headers;
            resolvedUrl = auth.Url;
            ntlmCredentials = auth.NtlmCredentials;
        }
        catch (Exception authEx)
        {
            // Any auth exception becomes a failed result with status 0 and elapsed time 0, and no
            // request is sent. The headers reported here are the prepared ones from before auth,
            // copied into a new dictionary.
            return new TestCaseExecutionResultDto(
                StatusCode: 0,
                StatusText: null,
                Headers: new Dictionary<string, string>(),
                Body: null,
                ElapsedMilliseconds: 0,
                Error: $"Authentication failed: {authEx.Message}",
                ResolvedUrl: resolvedUrl,
                ResolvedMethod: requestConfig.Method.ToUpperInvariant(),
                UnresolvedVariables: null,
                Passed: false,
                AssertionResults: null,
                TestCaseId: testCase.PublicId,
                TestCaseName: testCase.Name,
                ExtractedVariables: null,
                PreRequestScriptOutput: prepared.PreRequestScriptOutput,
                PreRequestScriptError: prepared.PreRequestScriptError,
                ResolvedHeaders: new Dictionary<string, string>(resolvedHeaders),
                ResolvedBody: resolvedBody);
        }

        // Send via proxy with NTLM credentials if applicable
        var proxyResponse = await _httpProxyService.ExecuteRequestAsync(
            resolvedUrl, requestConfig.Method,
            resolvedHeaders.Count > 0 ? resolvedHeaders : null,
            resolvedBody, timeoutSeconds,
            readOnlyTarget,
            cancellationToken, requestConfig.FollowRedirects, requestConfig.VerifySsl, ntlmCredentials);

        // Run post-response JS script (if any) — may append new assertions and log to console
        var postScript = _requestPreparationService.RunPostResponseScript(
            requestConfig,
            proxyResponse.StatusCode,
            proxyResponse.Headers,
            proxyResponse.Body,
            proxyResponse.ElapsedMilliseconds,
            requestErrored: proxyResponse.Error != null,
            variables: variables,
            runtimeVariables: runtimeVariables);

        // Evaluate response assertions
        var schemaMode = await _requestPreparationService.GetSchemaNullModeAsync(testCase.TestSuite.ProjectId, cancellationToken);
        // Evaluation runs after the post-response script and gets the same runtimeVariables, the
        // fixture cache, the data-set row and the project's schema null mode fetched just above. A
        // transport error is passed on as requestErrored.
        var evaluation = await _requestPreparationService.EvaluateResponseAsync(
            testCase,
            proxyResponse.StatusCode,
            proxyResponse.Headers,
            proxyResponse.Body,
            proxyResponse.ElapsedMilliseconds,
            requestErrored: proxyResponse.Error != null,
            variables,
            runtimeVariables,
            fixtureCache,
            cancellationToken: cancellationToken,
            dataVariables: dataVariables,
            schemaNullMode: schemaMode);

        // Inline capture: merge a JSON response body into the named fixture.
        if (proxyResponse.Error == null
            && !string.IsNullOrWhiteSpace(testCase.CaptureToFixtureName)
            && !string.IsNullOrWhiteSpace(proxyResponse.Body))
        {
            // Capture needs a response with no proxy error, a fixture name, and a body that is not
            // blank.
            try
            {
                // Parsing the JSON literal null returns null, so that body is skipped the same way
                // as a non-JSON body.
                var parsed = System.Text.Json.Nodes.JsonNode.Parse(proxyResponse.Body);
                if (parsed is not null)
                {
                    // The capture happens after evaluation, so this run's assertions never see the
                    // captured values.
                    fixtureCache.MergeCapture(testCase.CaptureToFixtureName!, parsed);
                }
            }
            catch (System.Text.Json.JsonException)
            {
                // Non-JSON responses silently skip the capture.
            }
        }

        // The result reports the URL and headers after auth and the runtimeVariables after every
        // step has run, together with the proxy timing breakdown.
        return _requestPreparationService.BuildResult(
            testCase,
            proxyResponse.StatusCode,
            proxyResponse.StatusText,
            proxyResponse.Headers,
            proxyResponse.Body,
            proxyResponse.ElapsedMilliseconds,
            proxyResponse.Error,
            prepared,
            postScript,
            evaluation.AssertionResults,
            evaluation.Passed,
            resolvedUrl,
            resolvedHeaders,
            resolvedBody,
            runtimeVariables,
            proxyResponse.TimingBreakdown);
    }
}
