/*
 * Returns one page of a mock server's rules, limited to the caller's organization, together with
 * the total rule count. Handle first confirms that the server exists in that organization. It then
 * counts and pages the server's rules, ordered by priority and then by creation time. Finally it
 * resolves the linked spec versions from the API design module in one batch call and merges them
 * into each rule's DTO, working out whether the rule is still synced to its spec.
 */
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.MockServer.Application.Queries.GetMockRules;
using Qualetro.Modules.MockServer.Contracts.Dtos;
using Qualetro.Modules.MockServer.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace Qualetro.Modules.MockServer.Infrastructure.Handlers;

public class GetMockRulesQueryHandler : IQueryHandler<GetMockRulesQuery, MockRuleListDto>
{
    private readonly MockServerDbContext _dbContext;
    private readonly IApiDesignModule _apiDesignModule;

    public GetMockRulesQueryHandler(
        MockServerDbContext dbContext,
        IApiDesignModule apiDesignModule)
    {
        _dbContext = dbContext;
        _apiDesignModule = apiDesignModule;
    }

    public async Task<MockRuleListDto> Handle(GetMockRulesQuery request, CancellationToken cancellationToken)
    {
        // Filtering on OrganizationId as well as PublicId means a server that belongs to another
        // organization gives not found. Only its internal Id is projected, because later queries
        // need nothing else.
        var mockServer = await _dbContext.MockServers
            .AsNoTracking()
            .Where(m => m.PublicId == request.MockServerPublicId
                     && m.OrganizationId == request.OrganizationId)
            .Select(m => new { m.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (mockServer == null)
        {
            throw new NotFoundException("Mock server not found.", "MOCK_SERVER_NOT_FOUND");
        }

        var query = _dbContext.MockRules
            .AsNoTracking()
            .Where(r => r.MockServerId == mockServer.Id)
            .OrderBy(r => r.Priority)
            .ThenBy(r => r.CreatedAt);

        // The count runs on the ordered query before paging, so totalCount covers every rule of
        // the server and not just this page.
        var totalCount = await query.CountAsync(cancellationToken);

        // Skip and Take come after the Priority-then-CreatedAt ordering, so Skip 20 with Take 10
        // returns the 21st to 30th rules in that order.
        var mockRuleRows = await query
            .Skip(request.Skip)
            .Take(request.Take)
            .Select(r => new
            {
                r.PublicId,
                r.Name,
                r.Description,
                r.PathPattern,
                r.Method,
                r.Priority,
                r.IsActive,
                r.ResponseStatusCode,
                r.SourceSpecVersionId,
                r.SourceEndpointId,
                r.ResponseBodyMode,
                r.IsStale,
                r.ResponseBodyUserModified,
                r.CreatedAt,
                r.ModifiedAt,
                r.RowVersion
            })
            .ToListAsync(cancellationToken);

        // Batch-resolve spec versions for rules that have spec links
        var specVersionIds = mockRuleRows
            .Where(r => r.SourceSpecVersionId.HasValue)
            .Select(r => r.SourceSpecVersionId!.Value)
            .Distinct()
            .ToList();

        // When no rule on the page links to a spec version, the cross-module call is skipped and
        // an empty lookup is used instead.
        IReadOnlyDictionary<long, SpecVersionDto> versionLookup =
            specVersionIds.Count > 0
                ? await _apiDesignModule.GetSpecVersionsByIdsAsync(specVersionIds, cancellationToken)
                : new Dictionary<long, SpecVersionDto>();

        var items = mockRuleRows.Select(r =>
        {
            Guid? sourceSpecVersionPublicId = null;
            string? sourceSpecVersionNumber = null;
            var specVersionIsActive = false;

            // If a linked id is missing from the lookup, the public id and version number stay
            // null and specVersionIsActive stays false.
            if (r.SourceSpecVersionId is { } versionId
                && versionLookup.TryGetValue(versionId, out var versionDto))
            {
                sourceSpecVersionPublicId = versionDto.Id;
                sourceSpecVersionNumber = versionDto.VersionNumber;
                // Only Published versions count as live for sync purposes.
                specVersionIsActive = versionDto.Status is Qualetro.Modules.ApiDesign.Domain.Enums.VersionStatus.Published;
            }

            // For example, a rule with an endpoint and an unmodified Static body that links to a
            // Published version is synced. The same rule is not synced if its version has any
            // other status or if its body has been edited by a user.
            var isSynced = r.SourceEndpointId is not null
                && r.ResponseBodyUserModified == false
                && r.ResponseBodyMode is Domain.Enums.ResponseBodyMode.Static or Domain.Enums.ResponseBodyMode.Dynamic
                && specVersionIsActive;

            // The RowVersion bytes go into the DTO as a Base64 string.
            return new MockRuleDto(
                r.PublicId,
                r.Name,
                r.Description,
                r.PathPattern,
                r.Method,
                r.Priority,
                r.IsActive,
                r.ResponseStatusCode,
                sourceSpecVersionPublicId,
                sourceSpecVersionNumber,
                r.IsStale,
                isSynced,
                r.CreatedAt,
                r.ModifiedAt,
                Convert.ToBase64String(r.RowVersion));
        }).ToList();

        return new MockRuleListDto(items, totalCount);
    }
}
