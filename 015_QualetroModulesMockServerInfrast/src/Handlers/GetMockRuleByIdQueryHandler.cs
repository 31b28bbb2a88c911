/*
 * Loads one mock rule for an organization and maps it to a detail DTO, filling in data held by the
 * API design module. The rule is read without change tracking and matched on both its public id
 * and its mock server's organization, so a rule from another organization throws the same
 * not-found error as a missing one. Internal ids of the source spec version and source endpoint
 * are swapped for public ids through IApiDesignModule. The source version's status also feeds the
 * live draft-following flag.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.MockServer.Application.Queries.GetMockRuleById;
using Qualetro.Modules.MockServer.Contracts.Dtos;
using Qualetro.Modules.MockServer.Domain.Entities;
using Qualetro.Modules.MockServer.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.MockServer.Infrastructure.Handlers;

public class GetMockRuleByIdQueryHandler : IQueryHandler<GetMockRuleByIdQuery, MockRuleDetailDto>
{
    private readonly MockServerDbContext _dbContext;
    private readonly IApiDesignModule _apiDesignModule;

    public GetMockRuleByIdQueryHandler(
        MockServerDbContext dbContext,
        IApiDesignModule apiDesignModule)
    {
        _dbContext = dbContext;
        _apiDesignModule = apiDesignModule;
    }

    public async Task<MockRuleDetailDto> Handle(
        GetMockRuleByIdQuery request, CancellationToken cancellationToken)
    {
        // The organization check goes through the MockServer navigation, so a matching public id
        // alone is not enough to return a rule.
        var mockRule = await _dbContext.MockRules
            .AsNoTracking()
            .Include(r => r.MockServer)
            .FirstOrDefaultAsync(r =>
                r.PublicId == request.MockRulePublicId &&
                r.MockServer.OrganizationId == request.OrganizationId,
                cancellationToken);

        if (mockRule is null)
        {
            throw new NotFoundException($"Mock rule {request.MockRulePublicId} not found.", "MOCK_RULE_NOT_FOUND");
        }

        // Both values start null and stay null when the rule has no source version or the lookup
        // has no entry for its id, so the DTO carries nulls instead of the handler failing.
        var sourceSpecVersionPublicId = default(Guid?);
        VersionStatus? sourceVersionStatus = null;
        if (mockRule.SourceSpecVersionId is not null)
        {
            // The batch lookup gets a one-element list; its result is keyed by internal id and
            // read with TryGetValue.
            var specVersions = await _apiDesignModule.GetSpecVersionsByIdsAsync(
                [mockRule.SourceSpecVersionId.Value], cancellationToken);
            if (specVersions.TryGetValue(mockRule.SourceSpecVersionId.Value, out var sourceVersion))
            {
                sourceSpecVersionPublicId = sourceVersion.Id;
                sourceVersionStatus = sourceVersion.Status;
            }
        }

        // Live draft-following needs both the rule's opt-in and a source version still in Draft or
        // Review status; with no source version, or one not returned by the lookup, the status
        // stays null and this is false.
        var isFollowingDraftLive = mockRule.CanFollowDraftLive &&
                                   sourceVersionStatus is VersionStatus.Draft or VersionStatus.Review;

        Guid? sourceEndpointPublicId = null;
        // Without a source endpoint the module is not called and the public id stays null.
        if (mockRule.SourceEndpointId is not null)
        {
            sourceEndpointPublicId = await _apiDesignModule.GetEndpointPublicIdByIdAsync(
                mockRule.SourceEndpointId.Value, cancellationToken);
        }

        // Only public ids reach the DTO, never internal ones; the row version bytes are
        // Base64-encoded so the DTO carries them as a string.
        return new MockRuleDetailDto(
            mockRule.PublicId,
            mockRule.Name,
            mockRule.Description,
            mockRule.PathPattern,
            mockRule.Method,
            mockRule.QueryPattern,
            mockRule.HeadersPattern,
            mockRule.Priority,
            mockRule.IsActive,
            mockRule.ResponseStatusCode,
            mockRule.ResponseContentType,
            mockRule.ResponseHeaders,
            mockRule.ResponseBody,
            mockRule.DelayMilliseconds,
            mockRule.DelayRandomMaxMilliseconds,
            mockRule.IsDynamic,
            mockRule.ConditionalResponsesJson,
            mockRule.ErrorSimulation,
            mockRule.ErrorSimulationProbability,
            mockRule.RateLimitMaxRequests,
            mockRule.RateLimitWindow,
            mockRule.IsStateful,
            mockRule.InitialStateJson,
            sourceEndpointPublicId,
            sourceSpecVersionPublicId,
            mockRule.IsStale,
            isFollowingDraftLive,
            mockRule.CreatedAt,
            mockRule.ModifiedAt,
            mockRule.ResponseBodyMode,
            mockRule.FixtureName,
            mockRule.FixturePipe,
            Convert.ToBase64String(mockRule.RowVersion)
        );
    }
}
