/*
 * Serves as the Testing module's cross-module surface. It turns stored auth configs into headers
 * and query parameters, resolving OAuth2 and JWT tokens before the pure applier runs. It counts
 * suites and runs per organization and reports drifted test cases, fixture consumers and test
 * coverage. It renders fixture bodies through the shared resolver and pipe engine, and lists or
 * fetches project fixtures. All reads use AsNoTracking, so no entity loaded here is tracked by the
 * shared TestingDbContext. Fixture usage is found by name-based text matching, so a fixture's
 * public id is first mapped to the name or alias that placeholders in the project use.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.Projects.Contracts;
using Qualetro.Modules.MockServer.Contracts;
using Qualetro.Shared.Modules;
using Qualetro.Modules.Testing.Contracts;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Modules.Testing.Infrastructure.Handlers;
using Qualetro.Modules.Testing.Infrastructure.Services;
using Qualetro.Modules.Testing.Infrastructure.Services.Fixtures;

namespace Qualetro.Modules.Testing.Infrastructure.CrossModule;

public sealed partial class TestingModule : ITestingModule
{
    /// <summary>
    /// Used only to map an organization to its project ids before the suite and run counts filter
    /// by ProjectId.
    /// </summary>
    private readonly IProjectsModule _projectsModule;
    private readonly TestingDbContext _dbContext;
    /// <summary>
    /// The resolver, path parser and pipe engine are also handed to every FixtureRenderContext
    /// built below, so inline rendering and RenderFixtureBodyAsync share one pipeline.
    /// </summary>
    private readonly IFixtureResolverService _resolverService;
    private readonly IFixturePathParser _pathParser;
    private readonly IFixturePipeEngine _pipeEngine;
    private readonly IMockServerModule _mockServerModule;
    private readonly IApiDesignModule _apiDesignModule;
    private readonly BatchSchemaDriftService _batchSchemaDriftService;
    /// <summary>
    /// The three auth collaborators work in sequence: the serializer decodes the stored config,
    /// then the refresh or generation service fills in a transient token.
    /// </summary>
    private readonly IAuthConfigSerializer _authConfigSerializer;
    private readonly IOAuth2TokenRefreshService _oauth2RefreshService;
    private readonly IJwtGenerationService _jwtGenerationService;

    // Shared serializer options for the doc-example renderer. Hoisted to static so we do not
    // allocate per-call. PropertyNamingPolicy = null lets fixture JSON pass through unchanged.
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNamingPolicy = null
    };

    /// <summary>Matches <c>{{fixture.name}}</c> placeholders and captures the fixture path.</summary>
    [GeneratedRegex(@"\{\{\s*fixture\.([^}]+?)\s*\}\}", RegexOptions.Compiled)]
    private static partial Regex FixturePlaceholderRegex();

    /// <summary>
    /// Only stores the injected collaborators; all database and cross-module I/O happens in the
    /// methods.
    /// </summary>
    public TestingModule(
        TestingDbContext dbContext,
        IFixtureResolverService resolverService,
        IFixturePathParser pathParser,
        IFixturePipeEngine pipeEngine,
        IMockServerModule mockServerModule,
        IApiDesignModule apiDesignModule,
        IProjectsModule projectsModule,
        BatchSchemaDriftService batchSchemaDriftService,
        IAuthConfigSerializer authConfigSerializer,
        IOAuth2TokenRefreshService oauth2RefreshService,
        IJwtGenerationService jwtGenerationService)
    {
        _dbContext = dbContext;
        _resolverService = resolverService;
        _pathParser = pathParser;
        _pipeEngine = pipeEngine;
        _mockServerModule = mockServerModule;
        _apiDesignModule = apiDesignModule;
        _projectsModule = projectsModule;
        _batchSchemaDriftService = batchSchemaDriftService;
        _authConfigSerializer = authConfigSerializer;
        _oauth2RefreshService = oauth2RefreshService;
        _jwtGenerationService = jwtGenerationService;
    }

    /// <inheritdoc />
    public Task<string> EncryptAuthConfigJsonAsync(string plainAuthConfigJson, CancellationToken cancellationToken = default)
    {
        // A null argument throws ArgumentNullException; an empty or whitespace string throws
        // ArgumentException.
        ArgumentException.ThrowIfNullOrWhiteSpace(plainAuthConfigJson);
        // Plain JSON is parsed into an AuthConfig and re-serialized with encryption. The work is
        // synchronous, so the string is wrapped in an already completed task.
        var config = _authConfigSerializer.Deserialize(plainAuthConfigJson);
        var encrypted = _authConfigSerializer.SerializeAndEncrypt(config);
        return Task.FromResult(encrypted);
    }

    /// <inheritdoc />
    public Task<string> MaskAuthConfigJsonAsync(string encryptedAuthConfigJson, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(encryptedAuthConfigJson);
        // Parsed with Deserialize, not DeserializeAndDecrypt, then passed through MaskSecrets
        // before serializing back to JSON.
        var config = _authConfigSerializer.Deserialize(encryptedAuthConfigJson);
        var masked = _authConfigSerializer.MaskSecrets(config);
        var json = _authConfigSerializer.Serialize(masked);
        return Task.FromResult(json);
    }

    /// <inheritdoc />
    public async Task<RequestAuthApplicationDto?> ResolveAuthForRequestAsync(
        string encryptedAuthConfigJson,
        long environmentId,
        CancellationToken cancellationToken = default)
    {
        // Unlike the two methods above, blank input is not an error here; it means the request
        // gets no auth, signalled by null.
        if (string.IsNullOrWhiteSpace(encryptedAuthConfigJson))
            return null;

        // Decryption happens only on this path, because the result feeds real outgoing requests.
        var config = _authConfigSerializer.DeserializeAndDecrypt(encryptedAuthConfigJson);

        // A None config returns before any token refresh or generation is attempted.
        if (config is Domain.ValueObjects.NoneAuthConfig)
            return null;

        // Reassigned so the applier receives the copy that carries the resolved token, not the
        // credential-only config.
        config = await ResolveTransientFieldsAsync(config, environmentId, cancellationToken)
            .ConfigureAwait(false);

        // A null from the applier is treated the same as no auth.
        var applied = AuthRequestApplier.Build(config);
        if (applied is null)
            return null;

        return new RequestAuthApplicationDto(applied.Headers, applied.QueryParams);
    }

    /// <inheritdoc />
    public async Task<RequestAuthApplicationDto?> ResolveEnvironmentAuthForRequestAsync(
        long environmentId,
        CancellationToken cancellationToken = default)
    {
        // Read-only lookup; if several rows share the environment id, the first one returned is
        // used.
        var entity = await _dbContext.EnvironmentAuthConfigs
            .AsNoTracking()
            .FirstOrDefaultAsync(e => e.EnvironmentId == environmentId, cancellationToken)
            .ConfigureAwait(false);

        // A missing row and a row with blank JSON both mean the environment has no auth.
        if (entity is null || string.IsNullOrWhiteSpace(entity.AuthConfigJson))
            return null;

        // Passes the same environmentId through, because the OAuth2 refresh service receives it
        // alongside the config.
        return await ResolveAuthForRequestAsync(entity.AuthConfigJson, environmentId, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// For OAuth2 and JWT, the raw config only carries credentials.
    /// Resolve them into transient access tokens before calling
    /// <see cref="AuthRequestApplier"/> so the applier stays I/O-free.
    /// Non-transient auth types pass through unchanged.
    /// </summary>
    private async Task<Domain.ValueObjects.AuthConfig> ResolveTransientFieldsAsync(
        Domain.ValueObjects.AuthConfig config,
        long environmentId,
        CancellationToken ct)
    {
        // The refresh service returns a usable access token. The record `with` expression builds a
        // new instance, so the deserialized config is left unchanged.
        if (config is Domain.ValueObjects.OAuth2AuthConfig oauth2)
        {
            var accessToken = await _oauth2RefreshService
                .EnsureValidTokenAsync(oauth2, environmentId, ct)
                .ConfigureAwait(false);

            return oauth2 with { ResolvedAccessToken = accessToken };
        }

        // JWT tokens are generated from the config alone; neither the environment id nor the
        // cancellation token is passed to the generator.
        if (config is Domain.ValueObjects.JwtAuthConfig jwt)
        {
            var token = await _jwtGenerationService
                .GenerateTokenAsync(jwt)
                .ConfigureAwait(false);

            return jwt with { ResolvedToken = token };
        }

        // Every other auth type already holds its final values and is returned as-is.
        return config;
    }

    /// <inheritdoc />
    public async Task<int> GetTestSuiteCountAsync(long organizationId, CancellationToken cancellationToken = default)
    {
        var projectIds = await _projectsModule.GetProjectIdsForOrgAsync(organizationId, cancellationToken);
        // An organization with no projects returns 0 without querying suites.
        if (projectIds.Count == 0) return 0;

        // Contains becomes an IN over the project ids. Soft-deleted suites are excluded.
        return await _dbContext.TestSuites
            .AsNoTracking()
            .CountAsync(ts => projectIds.Contains(ts.ProjectId) && !ts.IsDeleted, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<int> GetTestRunsForMonthAsync(long organizationId, int year, int month, CancellationToken cancellationToken = default)
    {
        var projectIds = await _projectsModule.GetProjectIdsForOrgAsync(organizationId, cancellationToken);
        if (projectIds.Count == 0) return 0;

        // Suite ids are fetched first so the run count can filter on TestSuiteId. Runs of
        // soft-deleted suites are therefore left out.
        var suiteIds = await _dbContext.TestSuites
            .AsNoTracking()
            .Where(ts => projectIds.Contains(ts.ProjectId) && !ts.IsDeleted)
            .Select(ts => ts.Id)
            .ToListAsync(cancellationToken);
        if (suiteIds.Count == 0) return 0;

        // Builds a half-open UTC window [start, end). For month 12, AddMonths(1) rolls over to the
        // first of month 1 of the next year. A month outside 1–12 makes the DateTime constructor
        // throw ArgumentOutOfRangeException.
        var start = new DateTime(year, month, 1, 0, 0, 0, DateTimeKind.Utc);
        var end = start.AddMonths(1);

        // Counts only runs whose StartedAt falls in the window and that are not soft-deleted.
        return await _dbContext.TestRuns
            .AsNoTracking()
            .CountAsync(tr => suiteIds.Contains(tr.TestSuiteId)
                              && tr.StartedAt >= start && tr.StartedAt < end
                              && !tr.IsDeleted, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<TestCaseDriftRowDto>> GetDriftedTestCasesForSpecAsync(
        long organizationId,
        long specId,
        CancellationToken cancellationToken = default)
    {
        // The drift computation runs for the whole spec and returns per-test-case items plus the
        // latest published version number.
        var computation = await _batchSchemaDriftService.ComputeAsync(specId, cancellationToken);

        // Keeps only items with HasDrift. Every row carries the same LatestPublishedVersionNumber
        // from the single computation.
        return [.. computation.Result.Items
            .Where(i => i.HasDrift)
            .Select(i => new TestCaseDriftRowDto(
                i.TestCasePublicId,
                i.TestCaseName,
                i.TestSuitePublicId,
                i.TestSuiteName,
                computation.LatestPublishedVersionNumber))];
    }

    /// <summary>Pure resolver+pipe pipeline. Returns JSON-string form so callers wrap in
    /// <c>Result.Success(json)</c> without round-tripping JSON.</summary>
    public async Task<FixtureRenderResult> RenderFixtureBodyAsync(
        long projectId,
        string fixtureName,
        string? pipeChain,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fixtureName);

        // Loads every fixture scope for the project on each call; nothing is kept between calls in
        // this class.
        var fxSet = await _resolverService.LoadFixturesAsync(
            projectId, FixtureScope.All, cancellationToken);

        // A name with no matching root yields NotFound before any cloning or piping.
        var root = fxSet.GetRoot(fixtureName);

        if (root is null)
        {
            return FixtureRenderResult.NotFound(fixtureName);
        }

        // Defensive clone - resolver cache returns the same JsonNode; never mutate it
        // or every subsequent inline placeholder reader picks up corrupted state.
        var cloned = root.DeepClone();

        // A null or blank pipe chain skips piping entirely, so the whole fixture is rendered.
        if (!string.IsNullOrWhiteSpace(pipeChain))
        {
            try
            {
                cloned = _pipeEngine.Apply(cloned, pipeChain);
            }
            catch (FixturePipeException ex)
            {
                // Only FixturePipeException is converted into a PipeFailed result carrying its
                // message; any other exception propagates to the caller.
                return FixtureRenderResult.PipeFailed(ex.Message);
            }
        }

        // DeepClone of a non-null root is never null, so this case arises only when Apply returns
        // null for the pipe chain.
        if (cloned is null)
        {
            return FixtureRenderResult.PathNotFound(fixtureName, pipeChain);
        }

        // String values are returned as-is; everything else falls back to ToJsonString.
        if (cloned is JsonValue jv && jv.TryGetValue<string>(out var s))
        {
            return FixtureRenderResult.Success(s);
        }

        // Numbers, booleans, arrays and objects are serialized in compact form. For example, 42
        // renders as 42 and an object as {"id":1}.
        return FixtureRenderResult.Success(cloned.ToJsonString(JsonOptions));
    }

    /// <inheritdoc />
    public async Task<IFixtureRenderContext> LoadRenderContextAsync(
        long projectId,
        CancellationToken cancellationToken = default)
    {
        // Loads the fixture set once and wraps it, so a caller can render many placeholders
        // against one loaded set instead of reloading per placeholder.
        var fxSet = await _resolverService.LoadFixturesAsync(
            projectId, FixtureScope.All, cancellationToken);

        return new FixtureRenderContext(fxSet, _pathParser, _pipeEngine);
    }

    /// <summary>Doc-render leg of the shared fixture resolver. Thin wrapper over
    /// <see cref="RenderFixtureBodyAsync"/> that returns null on any miss so unknown refs
    /// leave the literal placeholder in place.</summary>
    public async Task<string?> ResolveDocExampleAsync(
        long projectId,
        string fixtureName,
        string? pipeChain,
        CancellationToken cancellationToken = default)
    {
        // Each call reloads the project's fixtures through RenderFixtureBodyAsync.
        var result = await RenderFixtureBodyAsync(projectId, fixtureName, pipeChain, cancellationToken);

        // Any result whose Found is false collapses to null, so the caller cannot tell these
        // outcomes apart.
        return result.Found ? result.Json : null;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<FixtureConsumerDto>> FindFixtureConsumersAsync(
        long projectId,
        Guid fixturePublicId,
        CancellationToken cancellationToken = default)
    {
        // Consumers reference fixtures by name, not by public id. If the id maps to no
        // project-owned or imported fixture, the result is empty and no consumer query runs.
        var fixtureName = await ResolveFixtureNameAsync(projectId, fixturePublicId, cancellationToken);
        if (fixtureName is null)
        {
            return [];
        }

        // Results are appended in a fixed order: test cases, seeds, mock server, then API design.
        // No de-duplication is done.
        var consumers = new List<FixtureConsumerDto>();

        consumers.AddRange(await FindTestCaseConsumersAsync(projectId, fixtureName, cancellationToken));
        consumers.AddRange(await FindSeedConsumersAsync(projectId, fixtureName, cancellationToken));

        var mockConsumers = await _mockServerModule.FindFixtureConsumersAsync(
            projectId, fixtureName, cancellationToken);
        consumers.AddRange(mockConsumers);

        var apiDesignConsumers = await _apiDesignModule.FindFixtureExampleConsumersAsync(
            projectId, fixtureName, cancellationToken);
        consumers.AddRange(apiDesignConsumers);

        return consumers;
    }

    /// <summary>Lightweight fixture list for picker UIs.</summary>
    public async Task<IReadOnlyList<FixtureSummaryDto>> ListProjectFixturesAsync(
        long projectId,
        CancellationToken cancellationToken = default)
    {
        // Lists only project-owned fixtures; organization fixtures imported into the project are
        // not included. Yaml maps to "yaml" and every other format maps to "json".
        return await _dbContext.Fixtures
            .AsNoTracking()
            .Where(f => !f.IsDeleted
                        && f.OwnerType == Domain.Enums.FixtureOwnerType.Project
                        && f.OwnerId == projectId)
            .OrderBy(f => f.Name)
            .Select(f => new FixtureSummaryDto(
                f.PublicId,
                f.Name,
                f.Format == Domain.Enums.FixtureFormat.Yaml ? "yaml" : "json",
                f.Description,
                f.Tags,
                f.VersionNumber,
                f.CreatedAt,
                f.ModifiedAt))
            .ToListAsync(cancellationToken);
    }

    /// <summary>Full detail snapshot for one fixture.</summary>
    public async Task<FixtureDetailSnapshotDto?> GetFixtureByPublicIdAsync(
        long projectId,
        Guid fixturePublicId,
        CancellationToken cancellationToken = default)
    {
        // Scoped to project-owned fixtures. A public id that belongs to another project or to an
        // organization fixture returns null.
        var fixture = await _dbContext.Fixtures
            .AsNoTracking()
            .Where(f => !f.IsDeleted
                        && f.PublicId == fixturePublicId
                        && f.OwnerType == Domain.Enums.FixtureOwnerType.Project
                        && f.OwnerId == projectId)
            .FirstOrDefaultAsync(cancellationToken);

        if (fixture is null)
        {
            return null;
        }

        return new FixtureDetailSnapshotDto(
            fixture.PublicId,
            fixture.Name,
            fixture.Format == Domain.Enums.FixtureFormat.Yaml ? "yaml" : "json",
            fixture.ContentRaw,
            fixture.ContentJson,
            fixture.Description,
            fixture.Tags,
            fixture.VersionNumber,
            fixture.CreatedAt,
            fixture.ModifiedAt);
    }

    /// <summary>Resolves the fixture name for the given publicId: first among the project's own
    /// fixtures, then among fixtures imported into the project (alias preferred over name).
    /// Returns null when neither matches.</summary>
    private async Task<string?> ResolveFixtureNameAsync(
        long projectId,
        Guid fixturePublicId,
        CancellationToken ct)
    {
        // The first pass checks the project's own fixtures by public id.
        var name = await _dbContext.Fixtures
            .AsNoTracking()
            .Where(f => !f.IsDeleted
                        && f.PublicId == fixturePublicId
                        && f.OwnerType == Qualetro.Modules.Testing.Domain.Enums.FixtureOwnerType.Project
                        && f.OwnerId == projectId)
            .Select(f => f.Name)
            .FirstOrDefaultAsync(ct);

        if (name is not null)
        {
            return name;
        }

        // The second pass joins the project's imports to organization-owned fixtures with that
        // public id.
        var imported = await (
                from import in _dbContext.ProjectFixtureImports.AsNoTracking()
                join fixture in _dbContext.Fixtures.AsNoTracking() on import.FixtureId equals fixture.Id
                where import.ProjectId == projectId
                      && !fixture.IsDeleted
                      && fixture.PublicId == fixturePublicId
                      && fixture.OwnerType == Qualetro.Modules.Testing.Domain.Enums.FixtureOwnerType.Organization
                select new { import.Alias, fixture.Name })
            .FirstOrDefaultAsync(ct);

        if (imported is null)
        {
            return null;
        }

        // The alias wins when set. For example, alias "auth" over name "org-auth" yields "auth",
        // because that is the name the project's placeholders use. A blank alias falls back to the
        // fixture name.
        return string.IsNullOrWhiteSpace(imported.Alias) ? imported.Name : imported.Alias;
    }

    /// <summary>Returns the test cases in the project reported as consumers of the fixture.</summary>
    private async Task<IReadOnlyList<FixtureConsumerDto>> FindTestCaseConsumersAsync(
        long projectId,
        string fixtureName,
        CancellationToken ct)
    {
        // The needle has no closing braces, so it matches by prefix. A placeholder with a path or
        // pipe after the name, such as {{fixture.users.first}}, is found for the fixture "users".
        var needle = "{{fixture." + fixtureName;
        // Only test cases with a live request config and no linked endpoint are searched, matching
        // the needle in either the URL or the body.
        var cases = await _dbContext.TestCases
            .AsNoTracking()
            .Where(tc => !tc.IsDeleted
                && tc.TestSuite.ProjectId == projectId
                && !tc.TestSuite.IsDeleted
                && tc.RequestConfig != null
                && !tc.RequestConfig.IsDeleted
                && tc.LinkedEndpointId == null
                && (EF.Functions.Like(tc.RequestConfig.Url, "%" + needle + "%")
                    || EF.Functions.Like(tc.RequestConfig.Body!, "%" + needle + "%")))
            .Select(tc => new
            {
                tc.PublicId,
                SuiteName      = tc.TestSuite.Name,
                tc.Name,
                Method         = tc.RequestConfig!.Method,
                Url            = tc.RequestConfig!.Url,
            })
            .ToListAsync(ct)
            .ConfigureAwait(false);

        // Each match becomes a "TestCase" consumer whose context shows suite, method and URL.
        return cases.Select(tc => new FixtureConsumerDto(
            ConsumerType: "TestCase",
            ConsumerPublicId: tc.PublicId,
            ConsumerName: tc.Name,
            ModuleLabel: "Test Case",
            ContextPath: BuildTestCaseContext(tc.SuiteName, tc.Method, tc.Url)))
            .ToList();
    }

    /// <summary>
    /// Builds the consumer context line. For example, suite "Users", method "get" and URL "/users"
    /// give "Users — GET /users".
    /// </summary>
    private static string BuildTestCaseContext(string suiteName, string method, string url)
    {
        // When both method and URL are blank, only the suite name is shown.
        if (string.IsNullOrWhiteSpace(method) && string.IsNullOrWhiteSpace(url))
            return suiteName;

        return $"{suiteName} — {method?.ToUpperInvariant()} {url}";
    }

    /// <summary>Test-coverage tile. Bridges
    /// <see cref="IApiDesignContracts.GetEndpointPathsForProjectAsync"/> + the local
    /// <c>TestCase</c> list to the pure <see cref="TestCoverageMatcher"/>.</summary>
    public async Task<TestCoverageDto> GetTestCoverageForProjectAsync(long projectId, CancellationToken cancellationToken = default)
    {
        // Endpoint paths drive the denominator; the local test-case list drives the numerator.
        var endpoints = await _apiDesignModule.GetEndpointPathsForProjectAsync(projectId, cancellationToken);
        // Reuses the same projection the public discovery method returns, so the coverage and
        // discovery views see identical test cases.
        var testCases = await GetTestCasesForDiscoveryAsync(projectId, cancellationToken);
        // The matcher returns the endpoint total and the number of endpoints covered, passed
        // through unchanged into the DTO.
        var (total, covered) = TestCoverageMatcher.Compute(endpoints, testCases);
        return new TestCoverageDto(total, covered);
    }

    /// <summary>Finds seeds whose pre-/post-run sequences reference the fixture, either through a
    /// <c>{{fixture.…}}</c> placeholder or as a loop fixture path.</summary>
    private async Task<IReadOnlyList<FixtureConsumerDto>> FindSeedConsumersAsync(
        long projectId,
        string fixtureName,
        CancellationToken ct)
    {
        // This is the same prefix needle as in the test-case search.
        var needle = "{{fixture." + fixtureName;

        // Four patterns are checked: a placeholder in the pre- or post-run JSON, or a
        // loopFixturePath property whose value starts with the fixture name. The loop pattern
        // expects the compact form "loopFixturePath":"name" with no space after the colon.
        var seeds = await _dbContext.Seeds
            .AsNoTracking()
            .Where(s => !s.IsDeleted
                && s.ProjectId == projectId
                && (EF.Functions.Like(s.PreRunSequenceJson, "%" + needle + "%")
                    || EF.Functions.Like(s.PostRunSequenceJson, "%" + needle + "%")
                    || EF.Functions.Like(s.PreRunSequenceJson, "%\"loopFixturePath\":\"" + fixtureName + "%")
                    || EF.Functions.Like(s.PostRunSequenceJson, "%\"loopFixturePath\":\"" + fixtureName + "%")))
            .Select(s => new { s.PublicId, s.Name })
            .ToListAsync(ct);

        // Seed consumers carry no context path.
        return seeds.Select(s => new FixtureConsumerDto("Seed", s.PublicId, s.Name, "Seed", null))
            .ToList();
    }

    /// <summary>Shared projection that powers both the public method and the coverage
    /// matcher without an internal hop.</summary>
    public async Task<IReadOnlyList<TestCaseForDiscoveryDto>> GetTestCasesForDiscoveryAsync(
        long projectId,
        CancellationToken cancellationToken = default)
    {
        // Includes a test case if it has a live request config or a linked endpoint. Linked-only
        // cases get empty strings for method and URL rather than null.
        var query = _dbContext.TestCases
            .AsNoTracking()
            .Where(tc => !tc.IsDeleted
                && tc.TestSuite.ProjectId == projectId
                && !tc.TestSuite.IsDeleted
                && ((tc.RequestConfig != null && !tc.RequestConfig.IsDeleted)
                    || tc.LinkedEndpointId != null))
            .Select(tc => new TestCaseForDiscoveryDto(
                tc.Id,
                tc.TestSuiteId,
                tc.TestSuite.ProjectId,
                tc.Name,
                tc.RequestConfig != null && !tc.RequestConfig.IsDeleted ? tc.RequestConfig.Method : "",
                tc.RequestConfig != null && !tc.RequestConfig.IsDeleted ? tc.RequestConfig.Url : "",
                tc.LinkedEndpointId));

        return await query.ToListAsync(cancellationToken);
    }
}
