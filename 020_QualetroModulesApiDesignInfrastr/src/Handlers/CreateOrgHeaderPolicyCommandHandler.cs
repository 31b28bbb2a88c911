using Qualetro.Modules.ApiDesign.Application.Commands.CreateHeaderPolicy;
using Qualetro.Modules.ApiDesign.Application.Commands.CreateOrgHeaderPolicy;
using Qualetro.Modules.ApiDesign.Application.Services;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

/// <summary>
/// Handles org header policy creation with atomic transaction, explicit join entity creation,
/// uniqueness check, scope validation, and cache invalidation.
/// </summary>
public class CreateOrgHeaderPolicyCommandHandler : ICommandHandler<CreateOrgHeaderPolicyCommand, HeaderPolicyDetailDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly IHeaderPolicyResolver _resolver;

    public CreateOrgHeaderPolicyCommandHandler(ApiDesignDbContext dbContext, IHeaderPolicyResolver resolver)
    {
        _dbContext = dbContext;
        _resolver = resolver;
    }

    /// <summary>
    /// Order matters: every check that can throw runs before the transaction opens, so a rejected
    /// request writes nothing.
    /// </summary>
    public async Task<HeaderPolicyDetailDto> Handle(CreateOrgHeaderPolicyCommand request, CancellationToken cancellationToken)
    {
        // Uniqueness of the name within the org
        var trimmedName = request.Name.Trim();
        // Same uniqueness rule as for components: trimmed name, organization level, live rows
        // only.
        var existingPolicy = await _dbContext.HeaderPolicies
            .AnyAsync(h => h.OrganizationId == request.OrganizationId
                        && h.Level == HeaderPolicyLevel.Organization
                        && h.Name == trimmedName
                        && !h.IsDeleted,
                      cancellationToken);

        if (existingPolicy)
        {
            throw new ConflictException($"Header policy '{trimmedName}' already exists in this organization.", "HEADER_POLICY_EXISTS");
        }

        // Parse and validate scope inputs
        var parsedScopes = ParseScopes(request.Scopes);

        // Resolve header component public IDs to internal IDs + PublicIds
        // Join entities use internal IDs
        var headerComponentMappings = await ResolveHeaderComponentsAsync(
            request.HeaderComponentIds, request.OrganizationId, cancellationToken);

        // Priority is the count of existing org-level policies
        var maxPriority = await _dbContext.HeaderPolicies
            .CountAsync(h => h.OrganizationId == request.OrganizationId
                          && h.Level == HeaderPolicyLevel.Organization
                          && !h.IsDeleted,
                      cancellationToken);

        // Create domain entity
        var policy = HeaderPolicy.CreateForOrganization(
            request.OrganizationId,
            request.Name,
            request.Description,
            maxPriority,
            isEnabled: true);

        policy.SetCreated(request.CreatorUserId);

        // Wrap everything in a transaction to ensure atomicity;
        // execution strategy wrapping is required when beginning an explicit transaction
        var headerDtos = new List<HeaderPolicyHeaderDto>();

        // The policy is saved first, inside the transaction, so policy.Id exists for the scope and
        // header rows. If the second save fails, the rollback also removes the policy row.
        await _dbContext.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
        {
            await using var tx = await _dbContext.Database.BeginTransactionAsync(cancellationToken);

            _dbContext.HeaderPolicies.Add(policy);
            await _dbContext.SaveChangesAsync(cancellationToken);

            // Create scope join entities
            foreach (var (scopeType, statusCodeRange, exactStatusCode) in parsedScopes)
            {
                // Scope values other than the type, the range and the exact code are passed
                // through unchecked here; any rule between them rests on HeaderPolicyScope.Create.
                var scope = HeaderPolicyScope.Create(policy.Id, scopeType, statusCodeRange, exactStatusCode);
                policy.AddScope(scope);
                _dbContext.HeaderPolicyScopes.Add(scope);
            }

            // Create header junction entities with sequential ordering
            for (int i = 0; i < headerComponentMappings.Count; i++)
            {
                var (internalId, publicId, name) = headerComponentMappings[i];
                // Order i follows the request list, so the first requested component gets 0, the
                // next 1, and so on. A repeated id yields a second junction row for the same
                // component.
                var junction = HeaderPolicyHeader.Create(policy.Id, internalId, i);
                policy.AddHeader(junction);
                _dbContext.HeaderPolicyHeaders.Add(junction);
                // Filled inside the retried delegate; if the execution strategy retried after this
                // point, entries would be added again.
                headerDtos.Add(new HeaderPolicyHeaderDto(junction.PublicId, publicId, name, i));
            }

            await _dbContext.SaveChangesAsync(cancellationToken);
            await tx.CommitAsync(cancellationToken);
        });

        // Invalidate cache after commit
        _resolver.InvalidateCacheForOrganization(request.OrganizationId);

        // Map result to DTO
        var scopeDtos = policy.Scopes
            .Select(s => new HeaderPolicyScopeDto(
                s.PublicId,
                s.ScopeType.ToString().ToLowerInvariant(),
                s.StatusCodeRange,
                s.ExactStatusCode))
            .ToList();

        // Invalidation comes only after the commit, so readers cannot reload the cache from state
        // that might still roll back.
        return new HeaderPolicyDetailDto(
            policy.PublicId,
            policy.Name,
            policy.Description,
            policy.Priority,
            policy.IsEnabled,
            scopeDtos,
            headerDtos,
            policy.CreatedAt,
            policy.ModifiedAt,
            Convert.ToBase64String(policy.RowVersion!));
    }

    /// <summary>
    /// Parses scope inputs from string enum values to typed domain enum (case-insensitive).
    /// </summary>
    private static List<(HeaderPolicyScopeType ScopeType, string? StatusCodeRange, int? ExactStatusCode)> ParseScopes(
        List<HeaderPolicyScopeInput> scopes)
    {
        // Each input maps to one entry in request order; an empty list yields a policy with no
        // scopes.
        var result = new List<(HeaderPolicyScopeType, string?, int?)>();

        foreach (var scope in scopes)
        {
            if (!Enum.TryParse<HeaderPolicyScopeType>(scope.ScopeType, ignoreCase: true, out var scopeType))
            {
                throw new ValidationException(
                    $"Invalid scope type '{scope.ScopeType}'. Must be one of: all, range, exact.",
                    "INVALID_SCOPE_TYPE");
            }

            result.Add((scopeType, scope.StatusCodeRange, scope.ExactStatusCode));
        }

        return result;
    }

    /// <summary>
    /// Resolves HeaderComponent public IDs to (internalId, publicId, name) tuples.
    /// Validates all IDs exist and belong to the organization.
    /// Returns list in request order.
    /// </summary>
    private async Task<List<(long InternalId, Guid PublicId, string Name)>> ResolveHeaderComponentsAsync(
        List<Guid> headerComponentIds, long organizationId, CancellationToken cancellationToken)
    {
        // No query for an empty list; the policy is then created with no headers.
        if (headerComponentIds.Count == 0)
        {
            return new List<(long, Guid, string)>();
        }

        // Resolve by PublicId using IN query
        var components = await _dbContext.HeaderComponents
            .Where(h => headerComponentIds.Contains(h.PublicId) && h.OrganizationId == organizationId && h.OwnerLevel == HeaderComponentOwnerLevel.Organization && !h.IsDeleted)
            .Select(h => new { h.Id, h.PublicId, h.Name })
            .ToListAsync(cancellationToken);

        // Validate all requested IDs were found
        var foundIds = components.Select(c => c.PublicId).ToHashSet();
        // Duplicate requested ids are all found by one matching row, so duplicates never count as
        // missing.
        var missingIds = headerComponentIds.Where(id => !foundIds.Contains(id)).ToList();

        if (missingIds.Count > 0)
        {
            // Ids from other organizations, or ids of deleted or non-organization components, are
            // reported as not found rather than forbidden.
            throw new NotFoundException(
                $"Header component(s) not found: {string.Join(", ", missingIds)}.",
                "HEADER_COMPONENT_NOT_FOUND");
        }

        // Return in original request order (sort by position in headerComponentIds list)
        return headerComponentIds
            .Select(id => components.First(c => c.PublicId == id))
            .Select(c => (c.Id, c.PublicId, c.Name))
            .ToList();
    }
}
