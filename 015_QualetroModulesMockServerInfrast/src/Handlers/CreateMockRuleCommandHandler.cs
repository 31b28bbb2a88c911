/*
 * Creates one mock rule under a mock server that is looked up by public id and organization. The
 * handler builds the rule with defaults, then applies the optional matching, response, delay,
 * dynamic, body-mode, rate-limit and stateful settings, and saves it. After the save it publishes
 * a config-changed lifecycle event. It then returns a detail DTO read back from the saved entity.
 * A failure to publish is only logged, so the caller still gets the DTO of a rule that is already
 * stored.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.MockServer.Application.Commands.CreateMockRule;
using Qualetro.Modules.MockServer.Contracts.Dtos;
using Qualetro.Modules.MockServer.Domain.Entities;
using Qualetro.Modules.MockServer.Domain.Events;
using Qualetro.Modules.MockServer.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Microsoft.AspNetCore.Http;

namespace Qualetro.Modules.MockServer.Infrastructure.Handlers;

/// <summary>
/// Handler for CreateMockRuleCommand.
/// </summary>
public class CreateMockRuleCommandHandler : ICommandHandler<CreateMockRuleCommand, MockRuleDetailDto>
{
    /// <summary>
    /// One context serves both the server lookup and the insert, so the new rule is tracked and
    /// saved in the same unit of work as the query.
    /// </summary>
    private readonly MockServerDbContext _dbContext;
    private readonly IPublisher _publisher;
    private readonly ICurrentUserService _currentUser;
    private readonly ILogger<CreateMockRuleCommandHandler> _logger;

    public CreateMockRuleCommandHandler(
        MockServerDbContext dbContext,
        IPublisher publisher,
        ICurrentUserService currentUser,
        ILogger<CreateMockRuleCommandHandler> logger)
    {
        _dbContext = dbContext;
        _publisher = publisher;
        _currentUser = currentUser;
        _logger = logger;
    }

    /// <summary>
    /// Each step below mutates the same MockRule instance in order, so a later Update call can
    /// overwrite values set by Create or by an earlier step before anything is saved.
    /// </summary>
    public async Task<MockRuleDetailDto> Handle(CreateMockRuleCommand request, CancellationToken cancellationToken)
    {
        // Find mock server
        var mockServer = await _dbContext.MockServers
            .FirstOrDefaultAsync(m => m.PublicId == request.MockServerPublicId
                && m.OrganizationId == request.OrganizationId, cancellationToken);

        // Matching on both public id and organization means a server that belongs to another
        // organization gives the same not-found error as one that does not exist.
        if (mockServer == null)
        {
            throw new NotFoundException("Mock server not found.", "MOCK_SERVER_NOT_FOUND");
        }

        // Create mock rule
        var mockRule = MockRule.Create(
            mockServerId: mockServer.Id,
            name: request.Name,
            pathPattern: request.PathPattern,
            method: request.Method,
            responseStatusCode: request.ResponseStatusCode ?? 200,
            responseContentType: request.ResponseContentType ?? "application/json",
            responseBody: request.ResponseBody,
            description: request.Description,
            priority: request.Priority ?? 100);

        // Apply additional fields
        if (request.QueryPattern != null || request.HeadersPattern != null)
        {
            // This runs only when at least one pattern is supplied; the other may be passed as
            // null here, and when both are null the rule keeps what Create gave it.
            mockRule.UpdateMatching(
                queryPattern: request.QueryPattern,
                headersPattern: request.HeadersPattern);
        }

        if (request.ResponseHeaders != null)
        {
            // The defaults of 200 and application/json repeat those passed to Create, so sending
            // only headers leaves status and content type unchanged. For example, a null
            // ResponseStatusCode resolves to 200 in both calls.
            mockRule.UpdateResponse(
                statusCode: request.ResponseStatusCode ?? 200,
                contentType: request.ResponseContentType ?? "application/json",
                responseHeaders: request.ResponseHeaders,
                responseBody: request.ResponseBody);
        }

        // Either delay value alone triggers the call, and the missing one is passed as null.
        if (request.DelayMilliseconds.HasValue || request.DelayRandomMaxMilliseconds.HasValue)
        {
            mockRule.UpdateDelay(request.DelayMilliseconds, request.DelayRandomMaxMilliseconds);
        }

        // Unlike the calls around it, this always runs. A missing IsDynamic becomes false, and a
        // missing ErrorSimulation becomes the zero value of its type.
        mockRule.UpdateDynamicSettings(
            isDynamic: request.IsDynamic ?? false,
            conditionalResponsesJson: request.ConditionalResponsesJson,
            errorSimulation: request.ErrorSimulation ?? default,
            errorSimulationProbability: request.ErrorSimulationProbability);

        // Set response body mode and fixture settings
        if (request.ResponseBodyMode.HasValue)
        {
            // FixtureName and FixturePipe reach the entity only through this call, so they are
            // dropped when no ResponseBodyMode is sent.
            mockRule.SetResponseBodyMode(
                request.ResponseBodyMode.Value,
                request.FixtureName,
                request.FixturePipe);
        }

        if (request.RateLimitMaxRequests.HasValue)
        {
            // The window is applied only together with a max-request count, so a request that
            // sends just RateLimitWindow leaves rate limiting untouched.
            mockRule.UpdateRateLimiting(
                maxRequests: request.RateLimitMaxRequests,
                window: request.RateLimitWindow);
        }

        // This always runs, so IsStateful is false when the request omits it.
        mockRule.UpdateStatefulSettings(
            isStateful: request.IsStateful ?? false,
            initialStateJson: request.InitialStateJson);

        // Set audit fields
        mockRule.SetCreated(request.CreatorUserId);

        _dbContext.MockRules.Add(mockRule);
        // The save happens before the event is published, so the event goes out only for a rule
        // that is stored. If the save throws, nothing is published.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // Publish lifecycle event
        try
        {
            // The actor name falls back from display name to email to the literal "Unknown".
            var actorUserName = _currentUser.Name ?? _currentUser.Email ?? "Unknown";
            await _publisher.Publish(
                MockServerLifecycleEvent.ConfigChanged(
                    organizationId: request.OrganizationId,
                    projectId: mockServer.ProjectId,
                    actorUserId: request.CreatorUserId,
                    actorUserName: actorUserName,
                    mockServerPublicId: mockServer.PublicId,
                    mockServerName: mockServer.Name),
                cancellationToken);
        }
        catch (Exception ex)
        {
            // The exception is swallowed on purpose, because the rule is already committed and
            // failing the request now would misreport its outcome.
            _logger.LogError(ex, "Failed to publish lifecycle event for mock rule creation");
        }

        // A rule created here has no source endpoint or spec version, so it never follows a live
        // draft and those fields are fixed. RowVersion is sent as Base64 so clients can return it for concurrency checks.
        return new MockRuleDetailDto(
            Id: mockRule.PublicId,
            Name: mockRule.Name,
            Description: mockRule.Description,
            PathPattern: mockRule.PathPattern,
            Method: mockRule.Method,
            QueryPattern: mockRule.QueryPattern,
            HeadersPattern: mockRule.HeadersPattern,
            Priority: mockRule.Priority,
            IsActive: mockRule.IsActive,
            ResponseStatusCode: mockRule.ResponseStatusCode,
            ResponseContentType: mockRule.ResponseContentType,
            ResponseHeaders: mockRule.ResponseHeaders,
            ResponseBody: mockRule.ResponseBody,
            DelayMilliseconds: mockRule.DelayMilliseconds,
            DelayRandomMaxMilliseconds: mockRule.DelayRandomMaxMilliseconds,
            IsDynamic: mockRule.IsDynamic,
            ConditionalResponsesJson: mockRule.ConditionalResponsesJson,
            ErrorSimulation: mockRule.ErrorSimulation,
            ErrorSimulationProbability: mockRule.ErrorSimulationProbability,
            RateLimitMaxRequests: mockRule.RateLimitMaxRequests,
            RateLimitWindow: mockRule.RateLimitWindow,
            IsStateful: mockRule.IsStateful,
            InitialStateJson: mockRule.InitialStateJson,
            SourceEndpointId: null,
            SourceSpecVersionId: null,
            IsStale: mockRule.IsStale,
            IsFollowingDraftLive: false,
            CreatedAt: mockRule.CreatedAt,
            ModifiedAt: mockRule.ModifiedAt,
            ResponseBodyMode: mockRule.ResponseBodyMode,
            FixtureName: mockRule.FixtureName,
            FixturePipe: mockRule.FixturePipe,
            RowVersion: Convert.ToBase64String(mockRule.RowVersion));
    }
}
