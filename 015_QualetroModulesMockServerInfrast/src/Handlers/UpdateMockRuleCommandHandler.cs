using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.ApiDesign.Infrastructure.Services;
using Qualetro.Modules.MockServer.Application.Commands.UpdateMockRule;
using Qualetro.Modules.MockServer.Contracts.Dtos;
using Qualetro.Modules.MockServer.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.MockServer.Infrastructure.Handlers;

/// <summary>
/// Saves an edit to one mock rule of a mock server owned by the caller's organization and returns
/// the rule as stored, with a fresh row version.
/// </summary>
public class UpdateMockRuleCommandHandler : ICommandHandler<UpdateMockRuleCommand, MockRuleDetailDto>
{
    private readonly MockServerDbContext _dbContext;
    private readonly IApiDesignModule _apiDesignModule;

    public UpdateMockRuleCommandHandler(
        MockServerDbContext dbContext,
        IApiDesignModule apiDesignModule)
    {
        _dbContext = dbContext;
        _apiDesignModule = apiDesignModule;
    }

    public async Task<MockRuleDetailDto> Handle(UpdateMockRuleCommand request, CancellationToken cancellationToken)
    {
        // The organization filter goes through the parent server, so a rule id from another
        // organization reads as not found rather than forbidden.
        var mockRule = await _dbContext.MockRules
            .Include(r => r.MockServer)
            .FirstOrDefaultAsync(r => r.PublicId == request.MockRulePublicId && r.MockServer.OrganizationId == request.OrganizationId, cancellationToken);

        if (mockRule == null)
        {
            throw new NotFoundException($"Mock rule {request.MockRulePublicId} not found.", "MOCK_RULE_NOT_FOUND");
        }

        mockRule.Update(
            request.Name, request.Description, request.PathPattern, request.Method,
            request.Priority, request.IsActive);
        mockRule.UpdateMatching(request.QueryPattern, request.HeadersPattern);
        // Detect user customization on response_body: compare against the
        // currently-stored value before the update overwrites it. Only flag
        // when the new value actually differs from the recorded one — UI
        // form posts often echo the entire row on save, so a "non-empty
        // string" check would lock every save flow into user-managed mode.
        // Only matters for spec-derived rules (otherwise stale-sync isn't on
        // the critical path), so the comparison is gated on SourceEndpointId.
        if (mockRule.SourceEndpointId.HasValue && !mockRule.ResponseBodyUserModified)
        {
            // A blank body or one equal to the stored body leaves the flag unset, so re-posting an
            // unchanged form never marks the body as customized.
            if (!string.IsNullOrWhiteSpace(request.ResponseBody) &&
                request.ResponseBody != mockRule.ResponseBody)
            {
                mockRule.MarkResponseBodyCustomized();
            }
        }
        // Must run after the customization check, because that check compares against the body as
        // stored before this call replaces it.
        mockRule.UpdateResponse(
            request.ResponseStatusCode, request.ResponseContentType,
            request.ResponseHeaders, request.ResponseBody);
        mockRule.UpdateDelay(request.DelayMilliseconds, request.DelayRandomMaxMilliseconds);
        mockRule.UpdateDynamicSettings(request.IsDynamic, request.ConditionalResponsesJson,
            request.ErrorSimulation, request.ErrorSimulationProbability);
        mockRule.UpdateRateLimiting(request.RateLimitMaxRequests, request.RateLimitWindow);
        mockRule.UpdateStatefulSettings(request.IsStateful, request.InitialStateJson);
        if (request.ResponseBodyMode.HasValue)
        {
            mockRule.SetResponseBodyMode(request.ResponseBodyMode.Value, request.FixtureName, request.FixturePipe);
        }
        mockRule.SetModified(request.ModifierUserId);

        // With a client row version as the original value, the save matches on it and fails if
        // another write changed the row since the client read it; without one, the last write
        // wins.
        if (request.ExpectedRowVersion != null)
        {
            _dbContext.Entry(mockRule).Property(e => e.RowVersion).OriginalValue = request.ExpectedRowVersion;
        }

        await _dbContext.SaveChangesAsync(cancellationToken);

        // Determine follow-live status for response (cosmetic; staleness
        // trigger may have just cleared IsStale on this row so we report
        // the inputs to the rule, not the toggle result).
        var isFollowingDraftLive = false;
        // Only a rule allowed to follow the draft and tied to a spec version in Draft or
        // PublishedReview status is reported as following live.
        if (mockRule.CanFollowDraftLive && mockRule.SourceSpecVersionId.HasValue)
        {
            var versions = await _apiDesignModule.GetSpecVersionsByIdsAsync(
                new[] { mockRule.SourceSpecVersionId.Value }, cancellationToken);
            if (versions.TryGetValue(mockRule.SourceSpecVersionId.Value, out var sv) &&
                (sv.Status == ApiDesign.Domain.Enums.VersionStatus.Draft ||
                 sv.Status == ApiDesign.Domain.Enums.VersionStatus.Review))
            {
                isFollowingDraftLive = true;
            }
        }

        // Source spec and endpoint public ids are returned as null here.
        return new MockRuleDetailDto(
            mockRule.PublicId, mockRule.Name, mockRule.Description,
            mockRule.PathPattern, mockRule.Method,
            mockRule.QueryPattern, mockRule.HeadersPattern,
            mockRule.Priority, mockRule.IsActive,
            mockRule.ResponseStatusCode, mockRule.ResponseContentType,
            mockRule.ResponseHeaders, mockRule.ResponseBody,
            mockRule.DelayMilliseconds, mockRule.DelayRandomMaxMilliseconds,
            mockRule.IsDynamic, mockRule.ConditionalResponsesJson,
            mockRule.ErrorSimulation, mockRule.ErrorSimulationProbability,
            mockRule.RateLimitMaxRequests, mockRule.RateLimitWindow,
            mockRule.IsStateful, mockRule.InitialStateJson,
            null, null, // SourceSpecVersionPublicId, SourceEndpointPublicId
            mockRule.IsStale, isFollowingDraftLive,
            mockRule.CreatedAt, mockRule.ModifiedAt,
            mockRule.ResponseBodyMode,
            mockRule.FixtureName, mockRule.FixturePipe,
            RowVersion: Convert.ToBase64String(mockRule.RowVersion));
    }
}
