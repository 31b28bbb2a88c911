/*
 * Runs one test case interactively and returns the execution result without throwing for
 * authentication failures. Preparation loads the test case, the read-only guard target, the
 * environment variables (secrets included), and the fixtures for the effective scope, then
 * resolves placeholders into the URL, headers and body. Authentication is applied to the prepared
 * request, which is then sent through the proxy service. The response is fed to the post-response
 * script, assertion evaluation and result building. One runtimeVariables dictionary is shared by
 * preparation, the post-response script, evaluation and the result, so entries added by an earlier
 * step are visible to later ones. A preparation failure or an authentication error returns early,
 * before any request is sent.
 */
using Qualetro.Modules.Projects.Application.Queries.GetEnvironmentVariables;
using Qualetro.Modules.Projects.Contracts.Dtos;
using Qualetro.Modules.Testing.Application.Commands.DebugTestCase;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Infrastructure.Services;
using Qualetro.Modules.Testing.Infrastructure.Services.Fixtures;
using Qualetro.Shared.CQRS;
using MediatR;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

/// <summary>
/// Handles the DebugTestCaseCommand by:
/// 1. Loading the test case with request config
/// 2. Resolving environment variables and {{variable}} placeholders
/// 3. Executing the HTTP request through the proxy service
/// 4. Evaluating assertions against the response
/// 5. Returning the execution result
/// </summary>
public class DebugTestCaseCommandHandler : ICommandHandler<DebugTestCaseCommand, TestCaseExecutionResultDto>
{
	private readonly IMediator _mediator;
	private readonly IHttpProxyService _httpProxyService;
	private readonly ITestAuthApplicationService _testAuthApplicationService;
	private readonly IReadOnlyEnvironmentGuardResolver _readOnlyGuardResolver;
	private readonly IFixtureResolverService _fixtureResolverService;
	private readonly ITestRequestPreparationService _requestPreparationService;

	/// <summary>
	/// This is used only when the request config has no TimeoutMs.
	/// </summary>
	private const int DefaultTimeoutSeconds = 30;

	public DebugTestCaseCommandHandler(
		IMediator mediator,
		IHttpProxyService httpProxyService,
		ITestAuthApplicationService testAuthApplicationService,
		IReadOnlyEnvironmentGuardResolver readOnlyGuardResolver,
		IFixtureResolverService fixtureResolverService,
		ITestRequestPreparationService requestPreparationService)
	{
		_mediator = mediator;
		_httpProxyService = httpProxyService;
		_testAuthApplicationService = testAuthApplicationService;
		_readOnlyGuardResolver = readOnlyGuardResolver;
		_fixtureResolverService = fixtureResolverService;
		_requestPreparationService = requestPreparationService;
	}

	public async Task<TestCaseExecutionResultDto> Handle(DebugTestCaseCommand request, CancellationToken cancellationToken)
	{
		// 1. Load and validate test case
		var testCase = await _requestPreparationService.LoadValidatedTestCaseAsync(
			request.ProjectPublicId, request.TestCasePublicId, request.OrganizationId, cancellationToken);

		// The resolved read-only target is reused by both the authentication step and the proxy
		// call, so both work against the same guard decision.
		var readOnlyTarget = await _readOnlyGuardResolver.ResolveAsync(
			request.OrganizationId,
			request.ProjectPublicId,
			request.EnvironmentPublicId,
			cancellationToken);

		// 2. Load environment variables
		var variables = Array.Empty<EnvironmentVariableDto>() as IReadOnlyList<EnvironmentVariableDto>;
		// Without an environment, variables stays an empty list and placeholders resolve only from
		// runtime values and fixtures.
		if (request.EnvironmentPublicId.HasValue)
		{
			variables = await _mediator.Send(
				new GetEnvironmentVariablesQuery(
					request.ProjectPublicId,
					request.EnvironmentPublicId.Value,
					request.UserId,
					IncludeSecrets: true,
					InjectBaseUrl: true), cancellationToken);
		}

		// This dictionary starts empty and is passed by reference to every later step that reads
		// or writes runtime values.
		var runtimeVariables = new Dictionary<string, string>();

		// 2.5 Resolve fixture scope and fetch matching fixtures
		var fixtureScopeJson = testCase.FixtureScopeJson ?? testCase.TestSuite?.FixtureScopeJson;
		// The test case's own fixture scope wins, and the suite's scope is used only when the test
		// case has none.
		var scope = FixtureScope.Parse(fixtureScopeJson);
		// The null-forgiving operator assumes the loaded test case always has its TestSuite
		// populated.
		var fixtureCache = await _fixtureResolverService.LoadFixturesAsync(
			testCase.TestSuite!.ProjectId, scope, cancellationToken);

		// 3. Resolve spec base path for $ref contract resolution
		var resolvedSpecBasePath = await _requestPreparationService.ResolveSpecBasePathAsync(
			testCase.LinkedEndpointId, cancellationToken);

		// A relative URL in the test case is resolved against the environment base URL, which the
		// variables query injects.
		var prepared = _requestPreparationService.PrepareRequest(
			testCase, variables, runtimeVariables, fixtureCache, resolveRelativeUrlAgainstBaseUrl: true, basePath: resolvedSpecBasePath);
		// A preparation failure returns at once, so no authentication or network call happens.
		if (prepared.FailureResult is not null)
			return prepared.FailureResult;

		var resolvedUrl = prepared.ResolvedUrl;
		var resolvedBody = prepared.ResolvedBody;
		var resolvedHeaders = prepared.ResolvedHeaders;
		var requestConfig = testCase.RequestConfig;
		// The millisecond value is converted by integer division, so a TimeoutMs of 2500 becomes 2
		// seconds and any fraction is dropped.
		var timeoutSeconds = requestConfig.TimeoutMs.HasValue
			? requestConfig.TimeoutMs.Value / 1000
			: DefaultTimeoutSeconds;

		// 5. Apply authentication (OAuth2 token resolution + proactive Basic injection)
		string? authError = null;
		// Any exception from authentication becomes an error message in the result instead of
		// propagating to the caller.
		try
		{
			var applied = await _testAuthApplicationService.ResolveAndApplyAsync(
				new TestAuthApplicationContext(
					TestCaseId: testCase.Id,
					Method: requestConfig.Method,
					ResolvedUrl: resolvedUrl,
					ResolvedBody: resolvedBody,
					ContentType: requestConfig.ContentType,
					ResolvedHeaders: resolvedHeaders,
					CliAuthConfigOverrideJson: null,
					EnvironmentPublicId: request.EnvironmentPublicId,
					ProjectPublicId: request.ProjectPublicId,
					UserId: request.UserId,
					TimeoutSeconds: timeoutSeconds,
					ReadOnlyTarget: readOnlyTarget),
				cancellationToken);
			// Authentication may add headers or rewrite the URL, so both replace the prepared
			// values before sending.
			resolvedHeaders = applied.Headers;
			resolvedUrl = applied.Url;
			// When NTLM credentials are returned, the request is not sent in this mode and an
			// error result is returned instead.
			if (applied.NtlmCredentials is not null)
			{
				authError = "NTLM authentication is not supported in Debug mode. Use Run instead.";
			}
		}
		catch (Exception ex)
		{
			authError = $"Authentication failed: {ex.Message}";
		}

		// The early result reports status 0 and zero elapsed time. It still includes the
		// pre-request script output and a copy of the headers that would have been sent.
		if (authError is not null)
		{
			return new TestCaseExecutionResultDto(
				StatusCode: 0,
				StatusText: null,
				Headers: new Dictionary<string, string>(),
				Body: null,
				ElapsedMilliseconds: 0,
				Error: authError,
				ResolvedUrl: resolvedUrl,
				ResolvedMethod: requestConfig.Method.ToUpperInvariant(),
				null,
				false,
				null,
				TestCaseId: testCase.PublicId,
				TestCaseName: testCase.Name,
				ExtractedVariables: null,
				PreRequestScriptOutput: prepared.PreRequestScriptOutput,
				PreRequestScriptError: prepared.PreRequestScriptError,
				null,
				null,
				new Dictionary<string, string>(resolvedHeaders),
				resolvedBody,
				null,
				null,
				false,
				null,
				false);
		}

		// 6. Execute the HTTP request with per-phase timing
		var proxyResponse = await _httpProxyService.ExecuteRequestWithTimingAsync(
			resolvedUrl,
			requestConfig.Method,
			resolvedHeaders.Count > 0 ? resolvedHeaders : null,
			resolvedBody,
			timeoutSeconds,
			readOnlyTarget,
			cancellationToken,
			followRedirects: requestConfig.FollowRedirects,
			verifySsl: requestConfig.VerifySsl);

		// 7. Run post-response script (variable extraction from response)
		var postScript = _requestPreparationService.RunPostResponseScript(
			requestConfig, proxyResponse.StatusCode, proxyResponse.Headers,
			proxyResponse.Body, proxyResponse.ElapsedMilliseconds,
			proxyResponse.Error is not null, variables, runtimeVariables);

		// The schema null mode is a project-level setting passed into evaluation so schema
		// assertions follow it.
		var schemaNullMode = await _requestPreparationService.GetSchemaNullModeAsync(
			testCase.TestSuite.ProjectId, cancellationToken);

		// Evaluation receives the transport-error flag, the same variables and runtime values, and
		// the fixture cache loaded earlier, so assertions see any values the post-response script
		// added.
		var evaluation = await _requestPreparationService.EvaluateResponseAsync(
			testCase, proxyResponse.StatusCode,
			proxyResponse.Headers, proxyResponse.Body, proxyResponse.ElapsedMilliseconds,
			proxyResponse.Error is not null, variables, runtimeVariables,
			fixtureCache, cancellationToken, null,
			schemaNullMode);

		// The final result combines the proxy response, the preparation output, the post-response
		// script output, the assertion outcome, the request actually sent after authentication,
		// and the per-phase timing.
		return _requestPreparationService.BuildResult(
			testCase, proxyResponse.StatusCode, proxyResponse.StatusText,
			proxyResponse.Headers, proxyResponse.Body, proxyResponse.ElapsedMilliseconds,
			proxyResponse.Error, prepared, postScript, evaluation.AssertionResults, evaluation.Passed,
			resolvedUrl, resolvedHeaders, resolvedBody, runtimeVariables,
			proxyResponse.TimingBreakdown);
	}
}
