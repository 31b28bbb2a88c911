/*
 * Sends an ad hoc "Try It" HTTP request through the proxy service, after checking that the project
 * exists within the caller's organization. The read-only guard target is resolved first and is
 * passed both to the authentication step and to the proxy call. When an environment is chosen, the
 * auth service may replace the URL and headers and supply NTLM credentials before the request goes
 * out. A failure in that step produces an error DTO instead of an exception, and the request is
 * not sent.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Commands.ProxyRequest;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Infrastructure.Services;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Qualetro.Shared.Security;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class ProxyRequestCommandHandler : ICommandHandler<ProxyRequestCommand, ProxyResponseDto>
{
    private readonly IHttpProxyService _httpProxyService;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly ITestAuthApplicationService _testAuthApplicationService;
    private readonly IReadOnlyEnvironmentGuardResolver _readOnlyGuardResolver;

    // Cap the captured response bytes so Try It doesn't buffer multi-hundred-MB
    // responses into memory.
    private const int TryItMaxResponseBodySize = 50 * 1024 * 1024;

    public ProxyRequestCommandHandler(
        IHttpProxyService httpProxyService,
        ProjectsDbContext projectsDbContext,
        ITestAuthApplicationService testAuthApplicationService,
        IReadOnlyEnvironmentGuardResolver readOnlyGuardResolver)
    {
        _httpProxyService = httpProxyService;
        _projectsDbContext = projectsDbContext;
        _testAuthApplicationService = testAuthApplicationService;
        _readOnlyGuardResolver = readOnlyGuardResolver;
    }

    public async Task<ProxyResponseDto> Handle(ProxyRequestCommand request, CancellationToken cancellationToken)
    {
        // The check filters on both public id and organization, so a project belonging to another
        // organization is reported as not found.
        var projectExists = await _projectsDbContext.Projects
            .AnyAsync(p => p.PublicId == request.ProjectPublicId && p.OrganizationId == request.OrganizationId, cancellationToken);

        if (!projectExists)
        {
            throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");
        }

        // These start as the caller's values and are replaced only by the auth step. Without an
        // environment, the request is sent exactly as given.
        var url = request.Url;
        var headers = request.Headers;
        System.Net.NetworkCredential? ntlmCredentials = null;
        // This is resolved whether or not an environment was chosen, with a possibly null
        // environment id.
        var readOnlyTarget = await _readOnlyGuardResolver.ResolveAsync(
            request.OrganizationId, request.ProjectPublicId, request.EnvironmentPublicId, cancellationToken);

        // Apply the chosen environment's authentication to the request.
        if (request.EnvironmentPublicId.HasValue)
        {
            try
            {
                // There is no test case or CLI override here, so both are null. Headers are copied
                // into a new dictionary, or an empty one when null, which leaves request.Headers
                // untouched by the auth step.
                var authContext = new TestAuthApplicationContext(
                    TestCaseId: null,
                    Method: request.Method,
                    ResolvedUrl: url,
                    ResolvedBody: request.Body,
                    ContentType: GetContentType(headers),
                    ResolvedHeaders: headers == null
                        ? new Dictionary<string, string>()
                        : new Dictionary<string, string>(headers),
                    CliAuthConfigOverrideJson: null,
                    EnvironmentPublicId: request.EnvironmentPublicId,
                    ProjectPublicId: request.ProjectPublicId,
                    UserId: request.UserId,
                    TimeoutSeconds: request.TimeoutSeconds,
                    ReadOnlyTarget: readOnlyTarget);

                // Its URL, headers and NTLM credentials replace the local values that the proxy
                // call uses.
                var applied = await _testAuthApplicationService.ResolveAndApplyAsync(authContext, cancellationToken);
                url = applied.Url;
                headers = applied.Headers;
                ntlmCredentials = applied.NtlmCredentials;
            }
            catch (Exception ex)
            {
                // If auth resolution fails, return an error response rather than proxying without auth
                return new ProxyResponseDto(0, "", new Dictionary<string, string>(), null, 0, $"Failed to apply environment authentication: {ex.Message}", null);
            }
        }

        // Redirects are not followed. The response body cap is 50 × 1024 × 1024 = 52,428,800
        // bytes. The NTLM credentials stay null unless the auth step supplied them.
        return await _httpProxyService.ExecuteRequestAsync(url, request.Method, headers, request.Body,
            request.TimeoutSeconds, readOnlyTarget, cancellationToken, followRedirects: false, ntlmCredentials: ntlmCredentials,
            maxResponseBodySize: TryItMaxResponseBodySize);
    }

    /// <summary>
    /// Returns the value of the first header whose name equals "Content-Type" ignoring case, so a
    /// "content-type" key is found too. Returns null when headers are null or no such header
    /// exists.
    /// </summary>
    private static string? GetContentType(Dictionary<string, string>? headers)
    {
        if (headers == null)
        {
            return null;
        }

        foreach (var (key, value) in headers)
        {
            if (string.Equals(key, "Content-Type", StringComparison.OrdinalIgnoreCase))
            {
                return value;
            }
        }

        return null;
    }
}
