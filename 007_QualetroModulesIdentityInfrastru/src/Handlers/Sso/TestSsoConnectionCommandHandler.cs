/*
 * Starts a test login for an organization's SSO connection and returns a URL and state for the
 * browser round trip. It checks, in order, the organization, the saml_sso billing feature, that
 * the connection belongs to the organization and has an Auth0 connection id, and the Auth0 domain
 * and client settings. It then caches a TestSessionContext under CacheKeyPrefix plus a random
 * state for StateLifetime and builds the Auth0 authorize URL. After that it writes an audit entry.
 * Whatever handles the callback has to rebuild the same cache key from the returned state before
 * the entry expires.
 */
using System;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Qualetro.Modules.Billing.Contracts;
using Qualetro.Modules.Identity.Application.Commands.TestSsoConnection;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Identity.Domain.Entities;
using Qualetro.Modules.Identity.Infrastructure.Configuration;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers.Sso;

public class TestSsoConnectionCommandHandler : ICommandHandler<TestSsoConnectionCommand, TestSsoConnectionResult>
{
    /// <summary>
    /// Public so the callback side can build the same key, "sso:test:" followed by the state, which
    /// itself starts with "rbssotest_".
    /// </summary>
    public const string CacheKeyPrefix = "sso:test:";
    /// <summary>
    /// Used as the cache expiry, as the stored ExpiresAt and as the returned lifetime: 15 minutes
    /// gives 900 seconds.
    /// </summary>
    public static readonly TimeSpan StateLifetime = TimeSpan.FromMinutes(15);

    private readonly IdentityDbContext _dbContext;
    private readonly IMemoryCache _cache;
    private readonly Auth0ManagementOptions _auth0Options;
    private readonly ISecurityAuditService _auditService;
    private readonly IBillingModule _billing;
    private readonly ILogger<TestSsoConnectionCommandHandler> _logger;

    public TestSsoConnectionCommandHandler(
        IdentityDbContext dbContext,
        IMemoryCache cache,
        IOptions<Auth0ManagementOptions> auth0Options,
        ISecurityAuditService auditService,
        IBillingModule billing,
        ILogger<TestSsoConnectionCommandHandler> logger)
    {
        _dbContext = dbContext;
        _cache = cache;
        _auth0Options = auth0Options.Value;
        _auditService = auditService;
        _billing = billing;
        _logger = logger;
    }

    public async Task<TestSsoConnectionResult> Handle(TestSsoConnectionCommand request, CancellationToken cancellationToken)
    {
        var organization = await _dbContext.Organizations.AsNoTracking()
            .FirstOrDefaultAsync(o => o.PublicId == request.OrganizationPublicId, cancellationToken)
            ?? throw new NotFoundException($"Organization with Id {request.OrganizationPublicId} not found.", "ORGANIZATION_NOT_FOUND");

        // Feature gate: testing a connection is an SSO capability like the connection itself.
        await _billing.CheckFeatureAsync(organization.Id, "saml_sso", cancellationToken);

        // Matching on OrganizationId as well means a connection public id from another
        // organization gives NotFound.
        var connection = await _dbContext.SsoConnections.AsNoTracking()
            .FirstOrDefaultAsync(c => c.PublicId == request.ConnectionPublicId && c.OrganizationId == organization.Id, cancellationToken)
            ?? throw new NotFoundException($"SSO connection with Id {request.ConnectionPublicId} not found.", "SSO_CONNECTION_NOT_FOUND");

        if (string.IsNullOrWhiteSpace(connection.Auth0ConnectionId))
            throw new ValidationException("Connection has not been registered with Auth0 yet. Cannot run a test login.", "SSO_NOT_REGISTERED");

        // Domain is only checked for null, while ClientId below must also be non-blank.
        var domain = _auth0Options.Domain ?? throw new ValidationException("SSO is not configured for this environment.", "SSO_NOT_CONFIGURED");
        var clientId = _auth0Options.ClientId;
        if (string.IsNullOrWhiteSpace(clientId))
            throw new ValidationException("Test login is unavailable: the application client is not configured.", "SSO_TEST_CLIENT_MISSING");

        string testState;
        string loginUrl;
        try
        {
            // GetHexString(32) gives 32 lowercase hex characters, so the state is 42 characters
            // long including the prefix.
            testState = "rbssotest_" + RandomNumberGenerator.GetHexString(32, lowercase: true);
            // ExpiresAt is stored in UTC next to the cache's own expiry, so a reader can check the
            // time as well.
            _cache.Set(CacheKeyPrefix + testState, new TestSessionContext(
                organization.Id, connection.Id, request.UserId, DateTime.UtcNow.Add(StateLifetime)), StateLifetime);

            // Without a configured TestCallbackUrl, the redirect falls back to Auth0's own
            // /login/callback on the same domain.
            var redirectUri = _auth0Options.TestCallbackUrl ?? $"https://{domain}/login/callback";
            // Every dynamic value is escaped and the scope is written pre-encoded with %20. The
            // connection parameter uses Auth0ConnectionName, not the Auth0ConnectionId checked
            // above.
            loginUrl = $"https://{domain}/authorize" +
                $"?client_id={Uri.EscapeDataString(clientId)}&response_type=code" +
                $"&scope=openid%20profile%20email" +
                $"&connection={Uri.EscapeDataString(connection.Auth0ConnectionName)}&state={Uri.EscapeDataString(testState)}&redirect_uri={Uri.EscapeDataString(redirectUri)}";
        }
        catch (Exception ex) when (ex is not ValidationException)
        {
            // The catch filter lets ValidationException pass through unchanged. Any other failure
            // is logged with the connection's public id and rethrown as SSO_TEST_FAILED.
            _logger.LogError(ex, "Failed to build SSO test login URL for connection {ConnectionId}", connection.PublicId);
            throw new ValidationException("Could not start the test login. Please try again.", "SSO_TEST_FAILED");
        }

        // The audit entry is written only after the state is cached and the URL is built. The
        // actor is the user id as text and the details hold the connection name.
        await _auditService.LogAsync(
            "sso.connection_test_started", "success", actor: request.UserId.ToString(),
            organizationId: organization.Id, targetEntityType: nameof(SsoConnection),
            targetEntityId: connection.PublicId.ToString(), details: connection.Name, cancellationToken: cancellationToken);

        // The lifetime is sent in whole seconds, 900 for 15 minutes, so the client knows how long
        // the state stays valid.
        return new TestSsoConnectionResult(testState, loginUrl, (int)StateLifetime.TotalSeconds);
    }
}
