/*
 * Estimates how many endpoints and responses of a specification's newest live version a header
 * policy would apply to, and lists the other enabled policies on the same specification that it
 * could clash with. The project, specification and policy are resolved in that order, each failing
 * with a not-found error when absent. A disabled or scopeless policy skips counting and only gets
 * its conflicts. Otherwise endpoints and responses are loaded once, exclusions and same-named
 * existing headers are batch-loaded into per-response counts, and each response's status code is
 * matched against the policy scopes before totals are built.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetHeaderPolicyImpact;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.ApiDesign.Infrastructure.Services;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetHeaderPolicyImpactQueryHandler(
    ApiDesignDbContext dbContext,
    ProjectsDbContext projectsDbContext)
    : IQueryHandler<GetHeaderPolicyImpactQuery, HeaderPolicyImpactDto>
{
    private readonly ApiDesignDbContext _dbContext = dbContext;
    private readonly ProjectsDbContext _projectsDbContext = projectsDbContext;

    public async Task<HeaderPolicyImpactDto> Handle(
        GetHeaderPolicyImpactQuery request,
        CancellationToken cancellationToken)
    {
        // The resolved internal project id scopes the specification lookup, so a specification
        // belonging to another project is reported as not found.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);

        // Only the internal Id is projected, since later queries need nothing else from the
        // specification; deleted specifications count as missing.
        var spec = await _dbContext.ApiSpecifications
            .Where(s => s.PublicId == request.SpecPublicId
                     && s.ProjectId == projectId
                     && !s.IsDeleted)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        // Scopes and Headers are eagerly loaded because status matching, header sets and conflict
        // detection all read them in memory after this query.
        var policy = await _dbContext.HeaderPolicies
            .Include(p => p.Scopes)
            .Include(p => p.Headers)
            .FirstOrDefaultAsync(p =>
                    p.PublicId == request.HeaderPolicyPublicId &&
                    !p.IsDeleted &&
                    p.ApiSpecificationId == spec.Id,
                cancellationToken);

        if (policy is null)
            throw new NotFoundException("Header policy not found.", "HEADER_POLICY_NOT_FOUND");

        // Unwraps the nullable specification link into a plain long used by every later query and
        // by the conflict search.
        var specId = policy.ApiSpecificationId
            ?? throw new InvalidOperationException("Impact analysis is only supported for specification-level policies.");

        // A disabled policy or one with no scopes applies nowhere, so both counts are zero, yet
        // conflicts are still computed and returned.
        if (!policy.IsEnabled || policy.Scopes.Count == 0)
        {
            var conflicting = await GetConflictingPoliciesAsync(policy, specId, cancellationToken);
            return new HeaderPolicyImpactDto([], 0, 0, conflicting);
        }

        // Only the endpoints of the spec's current version, its newest live one, are counted.
        var currentVersionId = await _dbContext.SpecVersions
            .Where(v => v.ApiSpecificationId == specId && !v.IsDeleted)
            .OrderByDescending(v => v.CreatedAt).ThenByDescending(v => v.Id)
            .Select(v => (long?)v.Id)
            .FirstOrDefaultAsync(cancellationToken);
        // One query loads every live endpoint of the current version with its non-deleted
        // responses, projecting the method as a lowercase string and each response to its Id and
        // StatusCode.
        var endpointData = await _dbContext.Endpoints
            .Where(e => e.ApiSpecificationId == specId && e.SpecVersionId == currentVersionId && !e.IsDeleted)
            .Select(e => new
            {
                e.Id,
                e.PublicId,
                Method = e.Method.ToString().ToLowerInvariant(),
                e.Path,
                Responses = e.Responses
                .Where(r => !r.IsDeleted)
                .Select(r => new { r.Id, r.StatusCode })
                .ToList()
            })
            .ToListAsync(cancellationToken);

        // A set of the policy's header component ids, used to filter exclusions by component.
        var policyHeaderComponentIds = policy.Headers
            .Select(h => h.HeaderComponentId)
            .ToHashSet();

        // Pre-load header exclusions for all responses
        var allResponseIds = endpointData.SelectMany(e => e.Responses.Select(r => r.Id)).ToList();

        // Each row is one exclusion of a policy header on a candidate response; keeping only the
        // response id lets a later group-by turn duplicates into per-response counts.
        var allExclusions = await _dbContext.ResponseHeaderExclusions
            .Where(e => e.EndpointResponseId.HasValue
                        && allResponseIds.Contains(e.EndpointResponseId.Value)
                        && policyHeaderComponentIds.Contains(e.HeaderComponentId))
            .Select(e => e.EndpointResponseId!.Value)
            .ToListAsync(cancellationToken);

        // For example, exclusion rows [7, 7, 9] become {7: 2, 9: 1}, so response 7 excludes two of
        // the policy's headers.
        var excludedCountByResponseId = allExclusions
            .GroupBy(id => id)
            .ToDictionary(g => g.Key, g => g.Count());

        // Pre-load existing headers that would be overwritten for each response
        var policyHeaderNames = await _dbContext.HeaderComponents
            .Where(hc => policyHeaderComponentIds.Contains(hc.Id) && !hc.IsDeleted)
            .Select(hc => hc.Name)
            .ToListAsync(cancellationToken);

        // Existing response headers are matched by name against the policy's non-deleted header
        // components rather than by component id; every same-named header on a response adds one
        // to its estimated overwrite count.
        var allExistingHeaderResponseIds = await _dbContext.ResponseHeaders
            .Where(rh => rh.EndpointResponseId.HasValue
                         && allResponseIds.Contains(rh.EndpointResponseId.Value)
                         && policyHeaderNames.Contains(rh.Name))
            .Select(rh => rh.EndpointResponseId!.Value)
            .ToListAsync(cancellationToken);

        var existingHeaderCountByResponseId = allExistingHeaderResponseIds
            .GroupBy(id => id)
            .ToDictionary(g => g.Key, g => g.Count());

        // Per-endpoint results and the running total of matching responses across all endpoints.
        var affected = new List<AffectedEndpointDto>();
        var totalAffectedResponses = 0;

        foreach (var ep in endpointData)
        {
            var matchingResponses = new List<int>();
            var estimatedExcluded = 0;
            var estimatedOverwritten = 0;

            foreach (var resp in ep.Responses)
            {
                // Responses outside every scope are skipped entirely, so their overwrite and
                // exclusion counts are not added either.
                if (!PolicyMatchesStatusCode(policy, resp.StatusCode))
                    continue;

                // One entry is added per matching response, so totalAffectedResponses counts
                // responses, not distinct status codes.
                matchingResponses.Add(resp.StatusCode);

                if (existingHeaderCountByResponseId.TryGetValue(resp.Id, out var overwrittenCount))
                    estimatedOverwritten += overwrittenCount;

                if (excludedCountByResponseId.TryGetValue(resp.Id, out var excludedCount))
                    estimatedExcluded += excludedCount;
            }

            // Endpoints with no matching response are left out of the result and out of the
            // endpoint count.
            if (matchingResponses.Count > 0)
            {
                affected.Add(new AffectedEndpointDto(
                    ep.PublicId,
                    ep.Method,
                    ep.Path,
                    matchingResponses.OrderBy(sc => sc).ToList(),
                    estimatedOverwritten,
                    estimatedExcluded));

                totalAffectedResponses += matchingResponses.Count;
            }
        }

        // Sorting by path, then by the lowercase method string, gives a stable order regardless of
        // load order.
        affected = affected.OrderBy(e => e.Path).ThenBy(e => e.Method).ToList();

        var conflictingPolicies = await GetConflictingPoliciesAsync(policy, specId, cancellationToken);

        // The second argument is the number of affected endpoints and the third the number of
        // matching responses.
        return new HeaderPolicyImpactDto(
            affected,
            affected.Count,
            totalAffectedResponses,
            conflictingPolicies);
    }

    /// <summary>
    /// Mirrors the scope matching logic from HeaderPolicyResolver.ScopeMatchesStatusCode.
    /// </summary>
    private static bool PolicyMatchesStatusCode(HeaderPolicy policy, int statusCode)
    {
        // A status code matches when any scope matches it; with no scopes this returns false.
        return policy.Scopes.Any(scope =>
            HeaderPolicyResolver.ScopeMatchesStatusCode(scope, statusCode));
    }

    /// <summary>
    /// Finds OTHER header policies on the same spec that share headers and have overlapping scopes.
    /// </summary>
    private async Task<List<ConflictingPolicyDto>> GetConflictingPoliciesAsync(
        HeaderPolicy currentPolicy,
        long specId,
        CancellationToken ct)
    {
        // Candidates exclude the current policy and any disabled or deleted policy, and are
        // ordered by ascending Priority, which is the order conflicts are reported in.
        var otherPolicies = await _dbContext.HeaderPolicies
            .Include(p => p.Scopes)
            .Include(p => p.Headers)
            .Where(p => p.ApiSpecificationId == specId
                        && p.Id != currentPolicy.Id
                        && p.IsEnabled
                        && !p.IsDeleted)
            .OrderBy(p => p.Priority)
            .ToListAsync(ct);

        var currentHeaderComponentIds = currentPolicy.Headers
            .Select(h => h.HeaderComponentId)
            .ToHashSet();

        var conflicts = new List<ConflictingPolicyDto>();

        foreach (var other in otherPolicies)
        {
            // Check if they share any HeaderComponents
            var hasSharedHeaders = other.Headers.Any(h => currentHeaderComponentIds.Contains(h.HeaderComponentId));
            // Policies with no header component in common never conflict, whatever their scopes.
            if (!hasSharedHeaders)
                continue;

            // Check if scopes overlap
            var overlappingScopes = GetOverlappingScopes(
                currentPolicy.Scopes,
                other.Scopes);

            // A policy sharing headers but no overlapping scope label is not reported.
            if (overlappingScopes.Count > 0)
            {
                conflicts.Add(new ConflictingPolicyDto(
                    other.PublicId,
                    other.Name,
                    other.Priority,
                    overlappingScopes));
            }
        }

        return conflicts;
    }

    /// <summary>
    /// Determines which scopes overlap between two policies.
    /// Two sets of scopes overlap if they share a scope label or either contains "all".
    /// </summary>
    private static List<string> GetOverlappingScopes(
        IEnumerable<HeaderPolicyScope> currentScopes,
        IEnumerable<HeaderPolicyScope> otherScopes)
    {
        var currentLabels = ToScopeLabels(currentScopes);
        var otherLabels = ToScopeLabels(otherScopes);

        // "all" overlaps with everything
        if (currentLabels.Contains("all") || otherLabels.Contains("all"))
        {
            // With "all" on either side every label from both policies is returned; for example
            // current {all} and other {404} yield both labels, in no guaranteed order.
            var combined = new HashSet<string>(currentLabels);
            combined.UnionWith(otherLabels);
            return combined.ToList();
        }

        // Find intersection
        var intersection = currentLabels.Intersect(otherLabels).ToList();
        // Labels are compared as plain strings, so a range scope and an exact code that falls
        // inside it do not count as overlapping.
        return intersection;
    }

    private static HashSet<string> ToScopeLabels(IEnumerable<HeaderPolicyScope> scopes)
    {
        var labels = new HashSet<string>();
        foreach (var scope in scopes)
        {
            // Scopes missing their range or exact code, and unrecognised scope types, all become
            // "unknown", so two such scopes on different policies are treated as overlapping.
            var label = scope.ScopeType switch
            {
                Domain.Enums.HeaderPolicyScopeType.All => "all",
                Domain.Enums.HeaderPolicyScopeType.Range => scope.StatusCodeRange ?? "unknown",
                Domain.Enums.HeaderPolicyScopeType.Exact => scope.ExactStatusCode?.ToString() ?? "unknown",
                _ => "unknown"
            };
            // The set removes duplicate labels, so two scopes with the same exact code yield one
            // label.
            labels.Add(label);
        }

        return labels;
    }
}
