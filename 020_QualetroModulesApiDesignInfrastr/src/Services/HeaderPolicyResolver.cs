/*
 * Works out the effective list of HTTP response headers for API responses by combining headers
 * from enabled header policies at specification, project and organization level with the headers
 * defined directly on each response. Each public resolve method first looks up the spec's project
 * and organization, then loads policies and the spec- and project-wide exclusion sets, with each
 * of these results held in an in-memory cache for five minutes. It then loads response headers and
 * response exclusions and hands everything to ResolveHeaders, which tags each header as inherited,
 * excluded, local-only or a local override. The invalidation methods clear those cache keys and
 * publish each cleared key on a shared channel.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Qualetro.Modules.ApiDesign.Application.Services;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.Caching;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

public class HeaderPolicyResolver : IHeaderPolicyResolver
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IMemoryCache _cache;
    private readonly ICacheInvalidationBus _invalidationBus;
    /// <summary>
    /// Absolute lifetime for every entry this class caches, so stale policy data lasts at most five
    /// minutes unless an invalidation method clears it first.
    /// </summary>
    private static readonly TimeSpan CacheDuration = TimeSpan.FromMinutes(5);

    public HeaderPolicyResolver(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IMemoryCache cache,
        ICacheInvalidationBus invalidationBus)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _cache = cache;
        _invalidationBus = invalidationBus;
    }

    public async Task<List<ResolvedHeaderDto>> ResolveHeadersForResponseAsync(
        long specId,
        long responseId,
        int statusCode,
        CancellationToken ct = default)
    {
        // The hierarchy must come first because the project and organization ids it returns select
        // the policies and project exclusions loaded next.
        var (projectId, organizationId) = await GetSpecHierarchyAsync(specId, ct);

        var policies = await LoadAllLevelPoliciesAsync(specId, projectId, organizationId, ct);

        // HeaderComponent is included so ResolveHeaders can read the linked component's PublicId,
        // and SortOrder fixes the order in which local headers are appended.
        var localHeaders = await _dbContext.ResponseHeaders
            .Include(rh => rh.HeaderComponent)
            .Where(rh => rh.EndpointResponseId == responseId)
            .OrderBy(rh => rh.SortOrder)
            .ToListAsync(ct);

        // Response-level exclusions are keyed by header component id, and these are not cached,
        // unlike the spec and project sets.
        var responseExclusions = await _dbContext.ResponseHeaderExclusions
            .Where(e => e.EndpointResponseId == responseId)
            .Select(e => e.HeaderComponentId)
            .ToHashSetAsync(ct);

        var specExclusions = await LoadSpecExclusionsAsync(specId, ct);

        var projectExclusions = await LoadProjectExclusionsAsync(projectId, ct);

        return ResolveHeaders(policies, localHeaders, responseExclusions, specExclusions, projectExclusions, statusCode);
    }

    public async Task<Dictionary<int, List<ResolvedHeaderDto>>> BulkResolveForEndpointAsync(
        long specId, long endpointId, CancellationToken ct = default)
    {
        var (projectId, organizationId) = await GetSpecHierarchyAsync(specId, ct);

        var policies = await LoadAllLevelPoliciesAsync(specId, projectId, organizationId, ct);

        // Load responses for this endpoint to map response IDs to status codes
        var responses = await _dbContext.EndpointResponses
            .Where(r => r.EndpointId == endpointId && !r.IsDeleted)
            .Select(r => new { r.Id, r.StatusCode })
            .ToListAsync(ct);

        // Returning early skips the header and exclusion queries when the endpoint has no live
        // responses.
        if (responses.Count == 0)
            return new Dictionary<int, List<ResolvedHeaderDto>>();

        var responseIds = responses.Select(r => r.Id).ToList();

        // Load ALL response headers for ALL responses in this endpoint
        var allResponseHeaders = await _dbContext.ResponseHeaders
            .Include(rh => rh.HeaderComponent)
            .Where(rh => rh.EndpointResponseId != null && responseIds.Contains(rh.EndpointResponseId.Value))
            .OrderBy(rh => rh.SortOrder)
            .ToListAsync(ct);

        // Load ALL response-level exclusions
        var allResponseExclusions = await _dbContext.ResponseHeaderExclusions
            .Where(e => e.EndpointResponseId != null && responseIds.Contains(e.EndpointResponseId.Value))
            .ToListAsync(ct);

        // Spec and project exclusions are shared by every response, so they are loaded once,
        // outside the loop.
        var specExclusions = await LoadSpecExclusionsAsync(specId, ct);
        var projectExclusions = await LoadProjectExclusionsAsync(projectId, ct);

        // Build per-response results
        var result = new Dictionary<int, List<ResolvedHeaderDto>>();

        // Each response is filtered in memory from the batched header and exclusion lists, so the
        // database is queried a fixed number of times however many responses there are.
        foreach (var response in responses)
        {
            var localHeaders = allResponseHeaders
                .Where(h => h.EndpointResponseId == response.Id)
                .ToList();

            var responseExclusions = allResponseExclusions
                .Where(e => e.EndpointResponseId == response.Id)
                .Select(e => e.HeaderComponentId)
                .ToHashSet();

            // Results are keyed by status code, so if two responses share a code, the one
            // processed later replaces the earlier entry.
            result[response.StatusCode] = ResolveHeaders(
                policies, localHeaders, responseExclusions, specExclusions, projectExclusions, response.StatusCode);
        }

        return result;
    }

    public async Task<Dictionary<long, List<ResolvedHeaderDto>>> BulkResolveForSpecAsync(
        long specId, CancellationToken ct = default)
    {
        var (projectId, organizationId) = await GetSpecHierarchyAsync(specId, ct);

        var policies = await LoadAllLevelPoliciesAsync(specId, projectId, organizationId, ct);

        // Load all endpoint IDs for this spec
        var endpointIds = await _dbContext.Endpoints
            .Where(e => e.ApiSpecificationId == specId && e.SpecVersionId == null && !e.IsDeleted)
            .Select(e => e.Id)
            .ToListAsync(ct);

        // Load all responses across all endpoints
        var responses = await _dbContext.EndpointResponses
            .Where(r => endpointIds.Contains(r.EndpointId) && !r.IsDeleted)
            .Select(r => new { r.Id, r.StatusCode })
            .ToListAsync(ct);

        if (responses.Count == 0)
            return new Dictionary<long, List<ResolvedHeaderDto>>();

        var responseIds = responses.Select(r => r.Id).ToList();

        // Load ALL response headers for ALL responses
        var allResponseHeaders = await _dbContext.ResponseHeaders
            .Include(rh => rh.HeaderComponent)
            .Where(rh => rh.EndpointResponseId != null && responseIds.Contains(rh.EndpointResponseId.Value))
            .OrderBy(rh => rh.SortOrder)
            .ToListAsync(ct);

        // Load ALL response-level exclusions
        var allResponseExclusions = await _dbContext.ResponseHeaderExclusions
            .Where(e => e.EndpointResponseId != null && responseIds.Contains(e.EndpointResponseId.Value))
            .ToListAsync(ct);

        var specExclusions = await LoadSpecExclusionsAsync(specId, ct);
        var projectExclusions = await LoadProjectExclusionsAsync(projectId, ct);

        var result = new Dictionary<long, List<ResolvedHeaderDto>>();

        foreach (var response in responses)
        {
            var localHeaders = allResponseHeaders
                .Where(h => h.EndpointResponseId == response.Id)
                .ToList();

            var responseExclusions = allResponseExclusions
                .Where(e => e.EndpointResponseId == response.Id)
                .Select(e => e.HeaderComponentId)
                .ToHashSet();

            // Unlike the per-endpoint method, results are keyed by response id, so responses that
            // share a status code stay separate.
            result[response.Id] = ResolveHeaders(
                policies, localHeaders, responseExclusions, specExclusions, projectExclusions, response.StatusCode);
        }

        return result;
    }

    /// <summary>
    /// These three keys match the formats built in the loaders. The project exclusions key is
    /// cleared only through InvalidateCacheForProject, because it is keyed by project rather than
    /// by spec.
    /// </summary>
    public void InvalidateCache(long specId)
    {
        RemoveAndPublish($"header_policies_multi:{specId}");
        RemoveAndPublish($"spec_hierarchy:{specId}");
        RemoveAndPublish($"spec_exclusions:{specId}");
    }

    /// <summary>
    /// Project exclusions feed every spec in the project, and so do project-level policies, which
    /// live inside each spec's cached policy list. For that reason every non-deleted spec of the
    /// project is invalidated as well.
    /// </summary>
    public void InvalidateCacheForProject(long projectId)
    {
        RemoveAndPublish($"project_exclusions:{projectId}");

        // Invalidate all spec caches that belong to this project
        var specIds = _dbContext.ApiSpecifications
            .Where(s => s.ProjectId == projectId && !s.IsDeleted)
            .Select(s => s.Id)
            .ToList();

        foreach (var specId in specIds)
            InvalidateCache(specId);
    }

    /// <summary>
    /// No cache key is keyed by organization, so an organization change is handled by invalidating
    /// each non-deleted project, which in turn invalidates that project's specs.
    /// </summary>
    public void InvalidateCacheForOrganization(long organizationId)
    {
        var projectIds = _projectsDbContext.Projects
            .Where(p => p.OrganizationId == organizationId && !p.IsDeleted)
            .Select(p => p.Id)
            .ToList();

        foreach (var projectId in projectIds)
            InvalidateCacheForProject(projectId);
    }

    /// <summary>
    /// Removes the entry from this process's cache and publishes the same key on the header-policy
    /// invalidation channel.
    /// </summary>
    private void RemoveAndPublish(string key)
    {
        _cache.Remove(key);
        _invalidationBus.PublishAsync(
            "qualetro:cache:invalidate:headerpolicy", key);
    }

    private async Task<(long ProjectId, long OrganizationId)> GetSpecHierarchyAsync(long specId, CancellationToken ct)
    {
        var cacheKey = $"spec_hierarchy:{specId}";
        // The cached value is the (projectId, organizationId) tuple stored at the end of this
        // method.
        if (_cache.TryGetValue<(long, long)>(cacheKey, out var cached))
            return cached;

        // FirstAsync throws if the spec or its project does not exist, so resolving headers for an
        // unknown spec id fails rather than returning an empty list.
        var projectId = await _dbContext.ApiSpecifications
            .Where(s => s.Id == specId)
            .Select(s => s.ProjectId)
            .FirstAsync(ct);

        var orgId = await _projectsDbContext.Projects
            .Where(p => p.Id == projectId)
            .Select(p => p.OrganizationId)
            .FirstAsync(ct);

        var result = (projectId, orgId);
        // Size = 1 is set because an IMemoryCache configured with a SizeLimit rejects entries that
        // have no Size.
        _cache.Set(cacheKey, result, new MemoryCacheEntryOptions
        {
            AbsoluteExpirationRelativeToNow = CacheDuration,
            Size = 1
        });

        return result;
    }

    private async Task<List<HeaderPolicy>> LoadAllLevelPoliciesAsync(
        long specId, long projectId, long organizationId, CancellationToken ct)
    {
        var cacheKey = $"header_policies_multi:{specId}";
        if (_cache.TryGetValue<List<HeaderPolicy>>(cacheKey, out var cached) && cached is not null)
            return cached;

        // A policy is loaded if it belongs to this spec, its project or its organization. Because
        // ResolveHeaders keeps the first policy to claim a header name, this ordering decides
        // precedence: higher Level values come first, and within a level lower Priority values
        // come first.
        var policies = await _dbContext.HeaderPolicies
            .AsSplitQuery()
            .Include(p => p.Scopes)
            .Include(p => p.Headers)
                .ThenInclude(h => h.HeaderComponent)
            .Where(p => !p.IsDeleted && p.IsEnabled &&
                (p.ApiSpecificationId == specId ||
                 p.ProjectId == projectId ||
                 p.OrganizationId == organizationId))
            .OrderByDescending(p => p.Level)
            .ThenBy(p => p.Priority)
            .ToListAsync(ct);

        _cache.Set(cacheKey, policies, new MemoryCacheEntryOptions
        {
            AbsoluteExpirationRelativeToNow = CacheDuration,
            Size = 1
        });

        return policies;
    }

    private async Task<HashSet<long>> LoadSpecExclusionsAsync(long specId, CancellationToken ct)
    {
        var cacheKey = $"spec_exclusions:{specId}";
        if (_cache.TryGetValue<HashSet<long>>(cacheKey, out var cached) && cached is not null)
            return cached;

        // Only spec-wide exclusions are loaded: rows tied to this spec with no response, response
        // component or project attached.
        var exclusions = await _dbContext.ResponseHeaderExclusions
            .Where(e => e.ApiSpecificationId == specId &&
                        e.EndpointResponseId == null &&
                        e.ResponseComponentId == null &&
                        e.ProjectId == null)
            .Select(e => e.HeaderComponentId)
            .ToHashSetAsync(ct);

        _cache.Set(cacheKey, exclusions, new MemoryCacheEntryOptions
        {
            AbsoluteExpirationRelativeToNow = CacheDuration,
            Size = 1
        });

        return exclusions;
    }

    private async Task<HashSet<long>> LoadProjectExclusionsAsync(long projectId, CancellationToken ct)
    {
        var cacheKey = $"project_exclusions:{projectId}";
        if (_cache.TryGetValue<HashSet<long>>(cacheKey, out var cached) && cached is not null)
            return cached;

        // Only project-wide exclusions are loaded: rows tied to this project with no response,
        // response component or spec attached.
        var exclusions = await _dbContext.ResponseHeaderExclusions
            .Where(e => e.ProjectId == projectId &&
                        e.EndpointResponseId == null &&
                        e.ResponseComponentId == null &&
                        e.ApiSpecificationId == null)
            .Select(e => e.HeaderComponentId)
            .ToHashSetAsync(ct);

        _cache.Set(cacheKey, exclusions, new MemoryCacheEntryOptions
        {
            AbsoluteExpirationRelativeToNow = CacheDuration,
            Size = 1
        });

        return exclusions;
    }

    /// <summary>
    /// Output order is policy headers first, in policy order and then SortOrder within each policy,
    /// followed by local headers in their given order. All name comparisons ignore case.
    /// </summary>
    private static List<ResolvedHeaderDto> ResolveHeaders(
        List<HeaderPolicy> policies,
        List<ResponseHeader> localHeaders,
        HashSet<long> responseExclusions,
        HashSet<long> specExclusions,
        HashSet<long> projectExclusions,
        int statusCode)
    {
        var result = new List<ResolvedHeaderDto>();
        var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var localNames = new HashSet<string>(localHeaders.Select(h => h.Name), StringComparer.OrdinalIgnoreCase);

        // Resolve policy headers first; the first policy to define a header name wins.
        var resolvedPolicyHeaders = new List<(HeaderComponent Component, string PolicyName, Guid PolicyPublicId, HeaderPolicyLevel Level)>();

        foreach (var policy in policies)
        {
            // A policy applies only if at least one of its scopes matches the status code, so a
            // policy with no scopes never contributes headers.
            if (!PolicyMatchesStatusCode(policy, statusCode))
                continue;

            var applicableExclusions = GetApplicableExclusions(policy.Level, responseExclusions, specExclusions, projectExclusions);

            foreach (var ph in policy.Headers.OrderBy(h => h.SortOrder))
            {
                var comp = ph.HeaderComponent;
                // Null or deleted components are skipped. A name already claimed by an earlier
                // policy is also skipped, so for "X-Request-Id" defined in two policies only the
                // first policy's entry survives.
                if (comp == null || comp.IsDeleted || usedNames.Contains(comp.Name)) continue;

                // The name is claimed even if the header turns out to be excluded later, so an
                // excluded header still blocks lower-precedence policies from supplying the same
                // name.
                usedNames.Add(comp.Name);
                resolvedPolicyHeaders.Add((comp, policy.Name, policy.PublicId, policy.Level));
            }
        }

        // Add policy headers to result
        foreach (var (comp, policyName, policyPublicId, policyLevel) in resolvedPolicyHeaders)
        {
            // Check if this policy header was excluded
            if (IsHeaderExcluded(comp.Id, policyLevel, responseExclusions, specExclusions, projectExclusions))
            {
                result.Add(new ResolvedHeaderDto(
                    comp.Name,
                    comp.SchemaType.ToString().ToLowerInvariant(),
                    comp.SchemaFormat,
                    comp.Description,
                    comp.Required,
                    comp.Example,
                    ToCamelCase(HeaderOrigin.Excluded),
                    policyName,
                    comp.PublicId,
                    policyPublicId,
                    ToCamelCase(policyLevel)));
            }
            else if (!localNames.Contains(comp.Name))
            {
                result.Add(new ResolvedHeaderDto(
                    comp.Name,
                    comp.SchemaType.ToString().ToLowerInvariant(),
                    comp.SchemaFormat,
                    comp.Description,
                    comp.Required,
                    comp.Example,
                    ToCamelCase(HeaderOrigin.Inherited),
                    policyName,
                    comp.PublicId,
                    policyPublicId,
                    ToCamelCase(policyLevel)));
            }
        }

        // Then add local headers; those sharing a name with a policy header override it
        foreach (var local in localHeaders)
        {
            // usedNames includes excluded policy headers too, so a local header can be tagged
            // LocalOverride even when the matching policy header was excluded.
            var origin = usedNames.Contains(local.Name)
                ? HeaderOrigin.LocalOverride
                : HeaderOrigin.LocalOnly;

            string? policyName = null;
            Guid? policyPublicId = null;
            string? policyLevel = null;

            // A matching entry always exists here, because usedNames and resolvedPolicyHeaders are
            // filled together. The null check at policyLevel guards the default tuple, whose
            // PolicyName is null.
            if (origin == HeaderOrigin.LocalOverride)
            {
                var policyHeader = resolvedPolicyHeaders.FirstOrDefault(ph =>
                    string.Equals(ph.Component.Name, local.Name, StringComparison.OrdinalIgnoreCase));
                policyName = policyHeader.PolicyName;
                policyPublicId = policyHeader.PolicyPublicId;
                policyLevel = policyHeader.PolicyName != null ? ToCamelCase(policyHeader.Level) : null;
            }

            // The component PublicId is reported only when the local header is linked to a header
            // component.
            result.Add(new ResolvedHeaderDto(
                local.Name,
                local.SchemaType.ToString().ToLowerInvariant(),
                local.SchemaFormat,
                local.Description,
                local.Required,
                local.Example,
                ToCamelCase(origin),
                policyName,
                local.HeaderComponentId.HasValue ? local.HeaderComponent?.PublicId : null,
                policyPublicId,
                policyLevel));
        }

        return result;
    }

    /// <summary>
    /// Example with component id 7 listed only in projectExclusions: an Organization policy header
    /// is excluded, but Project and Specification policy headers are not. An id in
    /// responseExclusions is excluded at every level.
    /// </summary>
    private static bool IsHeaderExcluded(
        long headerComponentId, HeaderPolicyLevel policyLevel,
        HashSet<long> responseExclusions, HashSet<long> specExclusions, HashSet<long> projectExclusions)
    {
        // Response-level exclusions apply to all policy types (Organization, Project, Specification)
        if (responseExclusions.Contains(headerComponentId)) return true;
        // Spec-level exclusions apply to Organization and Project policies
        if (policyLevel is HeaderPolicyLevel.Organization or HeaderPolicyLevel.Project
            && specExclusions.Contains(headerComponentId)) return true;
        // Project-level exclusions apply to Organization policies
        if (policyLevel == HeaderPolicyLevel.Organization && projectExclusions.Contains(headerComponentId)) return true;
        return false;
    }

    private static HashSet<long> GetApplicableExclusions(
        HeaderPolicyLevel level,
        HashSet<long> responseExclusions,
        HashSet<long> specExclusions,
        HashSet<long> projectExclusions)
    {
        return level switch
        {
            HeaderPolicyLevel.Organization => new HashSet<long>(responseExclusions.Concat(specExclusions).Concat(projectExclusions)),
            HeaderPolicyLevel.Project => new HashSet<long>(responseExclusions.Concat(specExclusions)),
            HeaderPolicyLevel.Specification => new HashSet<long>(responseExclusions),
            _ => responseExclusions
        };
    }

    /// <summary>
    /// Any returns false on an empty Scopes collection.
    /// </summary>
    private static bool PolicyMatchesStatusCode(HeaderPolicy policy, int statusCode)
    {
        return policy.Scopes.Any(scope => ScopeMatchesStatusCode(scope, statusCode));
    }

    /// <summary>
    /// Only the "2xx", "4xx" and "5xx" range strings are recognised. Any other range, such as
    /// "3xx", never matches, and an unrecognised scope type never matches either.
    /// </summary>
    internal static bool ScopeMatchesStatusCode(HeaderPolicyScope scope, int statusCode)
    {
        return scope.ScopeType switch
        {
            HeaderPolicyScopeType.All => true,
            HeaderPolicyScopeType.Range => scope.StatusCodeRange switch
            {
                "2xx" => statusCode is >= 200 and <= 299,
                "4xx" => statusCode is >= 400 and <= 499,
                "5xx" => statusCode is >= 500 and <= 599,
                _ => false
            },
            HeaderPolicyScopeType.Exact => scope.ExactStatusCode == statusCode,
            _ => false
        };
    }

    /// <summary>
    /// Lowers only the first character, so LocalOverride becomes "localOverride" and Excluded
    /// becomes "excluded".
    /// </summary>
    private static string ToCamelCase(HeaderOrigin origin)
    {
        // Origin.ToString() returns PascalCase
        var name = origin.ToString();
        return char.ToLowerInvariant(name[0]) + name[1..];
    }

    /// <summary>
    /// Same conversion applied to the policy level, so Organization becomes "organization".
    /// </summary>
    private static string ToCamelCase(HeaderPolicyLevel level)
    {
        var name = level.ToString();
        return char.ToLowerInvariant(name[0]) + name[1..];
    }
}
