/*
 * Answers other modules' questions about mock servers and their rules by reading the mock-server
 * database without change tracking, and by asking the API design module for endpoints.
 * Fixture-consumer lookup, discovery listing and rule context each run one query and map the rows
 * to contract DTOs. Drift lookup is a pipeline: it fetches a spec's endpoints, filters rules by
 * those endpoint ids, then calls the drift evaluator for each candidate in turn. The class keeps
 * no state of its own beyond the three injected collaborators.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.MockServer.Contracts;
using Qualetro.Modules.MockServer.Contracts.Dtos;
using Qualetro.Modules.MockServer.Domain.Enums;
using Qualetro.Modules.MockServer.Infrastructure.Data;
using Qualetro.Modules.MockServer.Infrastructure.Handlers;
using Qualetro.Shared.Modules;

namespace Qualetro.Modules.MockServer.Infrastructure.CrossModule;

public sealed class MockServerModule : IMockServerModule
{
    private readonly MockServerDbContext _dbContext;
    private readonly IApiDesignModule _apiDesignModule;
    private readonly MockRuleDriftEvaluator _driftEvaluator;

    public MockServerModule(
        MockServerDbContext dbContext,
        IApiDesignModule apiDesignModule,
        MockRuleDriftEvaluator driftEvaluator)
    {
        _dbContext = dbContext;
        _apiDesignModule = apiDesignModule;
        _driftEvaluator = driftEvaluator;
    }

    public async Task<IReadOnlyList<FixtureConsumerDto>> FindFixtureConsumersAsync(
        long projectId, string fixtureName, CancellationToken cancellationToken = default)
    {
        // Null, empty or whitespace names throw before any query runs, so the LIKE pattern never
        // degenerates to a match-all.
        ArgumentException.ThrowIfNullOrWhiteSpace(fixtureName);

        // A Mock Rule reads a fixture either through its FixtureName binding, or through
        // a templated response body that references it with a {{fixture.<name>}} token.
        var needle = "{{fixture." + fixtureName;
        // The needle has no closing braces and is wrapped in % wildcards, so any body containing
        // it as a substring counts; for fixture orders, a token such as {{fixture.orders.total}}
        // also matches. Only Dynamic-mode bodies are searched, and only rules on servers of the
        // given project are returned.
        var rules = await _dbContext.MockRules.AsNoTracking()
            .Join(_dbContext.MockServers.AsNoTracking(), rule => rule.MockServerId, server => server.Id,
                (rule, server) => new { rule, server })
            .Where(x => !x.rule.IsDeleted && x.server.ProjectId == projectId
                        && (x.rule.FixtureName == fixtureName
                            || (x.rule.ResponseBodyMode == ResponseBodyMode.Dynamic
                                && x.rule.ResponseBody != null
                                && EF.Functions.Like(x.rule.ResponseBody, "%" + needle + "%"))))
            .Select(x => new { x.rule.PublicId, x.rule.Name, x.rule.PathPattern, x.rule.Method })
            .ToListAsync(cancellationToken);

        // A null Method is shown as ANY, so a method-less rule on /users gives "ANY /users", while
        // a GET rule gives "GET /users".
        return rules.Select(r => new FixtureConsumerDto("MockRule", r.PublicId, r.Name, "Mock Rule",
            $"{r.Method?.ToString() ?? "ANY"} {r.PathPattern}")).ToList();
    }

    public async Task<IReadOnlyList<MockServerForDiscoveryDto>> GetMockServersForDiscoveryAsync(
        long organizationId,
        CancellationToken cancellationToken = default)
    {
        // Only active, non-deleted servers are kept, so IsActive in every returned DTO is true.
        var mockServers = await _dbContext.MockServers
            .AsNoTracking()
            .Where(m => m.OrganizationId == organizationId
                        && !m.IsDeleted
                        && m.IsActive)
            .Select(m => new MockServerForDiscoveryDto(
                m.Id,
                m.ProjectId,
                m.OrganizationId,
                m.MockCode,
                m.IsActive))
            .ToListAsync(cancellationToken);

        return mockServers;
    }

    /// <summary>
    /// Returns null when the rule is missing or deleted, or when its server is deleted or belongs
    /// to another project. A null Method maps to a null string rather than ANY.
    /// </summary>
    public async Task<MockRuleAiContextDto?> GetMockRuleAiContextAsync(
        Guid rulePublicId,
        long projectId,
        CancellationToken cancellationToken = default)
    {
        // One query, no status filter: the rule must belong to a non-deleted mock server
        // of the given project.
        return await _dbContext.MockRules
            .AsNoTracking()
            .Where(r => r.PublicId == rulePublicId
                        && !r.IsDeleted
                        && _dbContext.MockServers.Any(ms => ms.Id == r.MockServerId
                                                            && ms.ProjectId == projectId
                                                            && !ms.IsDeleted))
            .Select(r => new MockRuleAiContextDto(
                r.Id,
                r.PublicId,
                r.PathPattern,
                r.Method != null ? r.Method.ToString() : null,
                r.ResponseStatusCode,
                r.ResponseContentType,
                r.ResponseBody,
                r.SourceEndpointId,
                (DateTimeOffset?)r.ModifiedAt))
            .FirstOrDefaultAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<MockRuleDriftRowDto>> GetDriftedMockRulesForSpecAsync(
        long organizationId,
        long specId,
        CancellationToken cancellationToken = default)
    {
        // Pull every endpoint under the spec in one round-trip via the contract surface,
        // then keep their ids client-side for the rule filter below.
        var endpoints = await _apiDesignModule.GetEndpointsBySpecAsync(
            specId: specId,
            specVersionId: null,
            cancellationToken: cancellationToken);
        // Endpoint ids are collected into a set, which is the list EF sends as the IN values in
        // the rule query.
        var endpointIds = endpoints.Select(e => e.Id).ToHashSet();
        // A spec with no endpoints returns an empty list at once, skipping both the rule query and
        // every evaluator call.
        if (endpointIds.Count == 0)
        {
            return Array.Empty<MockRuleDriftRowDto>();
        }

        // Narrow the Rule scan by the owning mock server's OrganizationId and the in-set
        // SourceEndpointId membership; EF translates the contains-list into an IN clause.
        var candidates = await _dbContext.MockRules
            .AsNoTracking()
            .Where(r => !r.IsDeleted
                        && r.MockServer.OrganizationId == organizationId
                        && r.SourceEndpointId != null
                        && endpointIds.Contains(r.SourceEndpointId.Value))
            .Select(r => new
            {
                r.PublicId,
                r.Name,
                r.SourceEndpointId,
                r.SourceSpecVersionId,
            })
            .ToListAsync(cancellationToken);

        var dtos = new List<MockRuleDriftRowDto>();
        // Each candidate is evaluated one after another with its own await, so the number of
        // evaluator calls equals the number of candidate rules. The pinned spec version id may be
        // null.
        foreach (var row in candidates)
        {
            var result = await _driftEvaluator.EvaluateAsync(
                row.SourceEndpointId,
                row.SourceSpecVersionId,
                cancellationToken);

            // Rules whose evaluation reports no drift are dropped. The output keeps the order in
            // which candidates came back from the query.
            if (!result.HasDrift)
            {
                continue;
            }

            // Each row pairs the rule's pinned version number with the latest published one and
            // the evaluator's list of changes.
            dtos.Add(new MockRuleDriftRowDto(
                row.PublicId,
                row.Name,
                result.PinnedVersionNumber,
                result.LatestPublishedVersionNumber,
                result.Changes));
        }

        return dtos;
    }
}
