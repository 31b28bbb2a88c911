/*
 * Replaces an organization-level header policy's name, description, enabled flag, scopes and
 * ordered header list in one save. The handler loads the live policy with its scopes and headers
 * and pins the caller's row version for the save. It rejects a name already used by another live
 * policy in the same organization. Scope types and component ids are checked before any entity is
 * changed, and scopes and headers are dropped and recreated rather than diffed. After saving, it
 * clears the resolver's cache for the organization and builds the response from the updated
 * entity.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.UpdateOrgHeaderPolicy;
using Qualetro.Modules.ApiDesign.Application.Services;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class UpdateOrgHeaderPolicyCommandHandler
    : ICommandHandler<UpdateOrgHeaderPolicyCommand, HeaderPolicyDetailDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly IHeaderPolicyResolver _resolver;

    public UpdateOrgHeaderPolicyCommandHandler(
        ApiDesignDbContext dbContext,
        IHeaderPolicyResolver resolver)
    {
        _dbContext = dbContext;
        _resolver = resolver;
    }

    public async Task<HeaderPolicyDetailDto> Handle(
        UpdateOrgHeaderPolicyCommand request,
        CancellationToken cancellationToken)
    {
        var policy = await _dbContext.HeaderPolicies
            .Include(h => h.Scopes)
            .Include(h => h.Headers)
            .FirstOrDefaultAsync(
                h => h.PublicId == request.HeaderPolicyPublicId
                     && h.OrganizationId == request.OrganizationId
                     && h.Level == HeaderPolicyLevel.Organization
                     && !h.IsDeleted,
                cancellationToken);

        if (policy is null)
        {
            throw new NotFoundException(
                "Header policy not found.",
                "HEADER_POLICY_NOT_FOUND");
        }

        // Overwriting the tracked original RowVersion with the caller's value makes the save
        // compare against the version the client last read, not the one just loaded.
        _dbContext.Entry(policy).Property(e => e.RowVersion).OriginalValue = request.ExpectedRowVersion;

        var trimmedName = request.Name.Trim();

        // Excluding the policy's own Id lets a policy keep its current name; the comparison uses
        // the trimmed name, so surrounding spaces in the request do not avoid a clash.
        var nameExists = await _dbContext.HeaderPolicies.AnyAsync(
            h => h.OrganizationId == request.OrganizationId
                 && h.Level == HeaderPolicyLevel.Organization
                 && h.Name == trimmedName
                 && h.Id != policy.Id
                 && !h.IsDeleted,
            cancellationToken);

        if (nameExists)
        {
            throw new ConflictException(
                $"Header policy '{trimmedName}' already exists in this organization.",
                "HEADER_POLICY_EXISTS");
        }

        // Validate and parse scopes
        var parsedScopes = ParseScopes(request.Scopes);

        // Resolve component IDs
        var resolvedComponentIds = await ResolveHeaderComponentsAsync(
            request.HeaderComponentIds,
            request.OrganizationId,
            cancellationToken);

        // Update core fields
        policy.Update(request.Name, request.Description, request.IsEnabled);
        // Both validation steps above run before this point, so an invalid scope type or unknown
        // component throws with the policy still untouched.
        policy.SetModified(request.ModifierUserId);

        // Clear and replace scopes
        _dbContext.HeaderPolicyScopes.RemoveRange(policy.Scopes);
        // Removing the rows through the DbSet schedules their deletion, while ClearScopes empties
        // the in-memory collection so the response built from policy.Scopes lists only the new
        // scopes.
        policy.ClearScopes();

        // Each parsed tuple becomes a new scope row; an empty scope list leaves the policy with no
        // scopes.
        foreach (var (scopeType, statusCodeRange, exactStatusCode) in parsedScopes)
        {
            var scope = HeaderPolicyScope.Create(
                policy.Id, scopeType, statusCodeRange, exactStatusCode);
            policy.AddScope(scope);
            _dbContext.HeaderPolicyScopes.Add(scope);
        }

        // Clear and replace headers
        _dbContext.HeaderPolicyHeaders.RemoveRange(policy.Headers);
        policy.ClearHeaders();

        var headerDtos = new List<HeaderPolicyHeaderDto>();
        // The loop index becomes each header's position, so headers follow request order: ids [B,
        // A] give B position 0 and A position 1.
        for (var i = 0; i < resolvedComponentIds.Count; i++)
        {
            var (ownerId, avPublicId, avName) = resolvedComponentIds[i];
            var header = HeaderPolicyHeader.Create(policy.Id, ownerId, i);
            policy.AddHeader(header);
            _dbContext.HeaderPolicyHeaders.Add(header);
            // The response entry takes the component's public id and name from the resolved tuple,
            // since the header entity stores only the internal owner id.
            headerDtos.Add(new HeaderPolicyHeaderDto(header.PublicId, avPublicId, avName, i));
        }

        await _dbContext.SaveChangesAsync(cancellationToken);
        // Runs only after a successful save; if SaveChangesAsync throws, the cache is left as it
        // was.
        _resolver.InvalidateCacheForOrganization(request.OrganizationId);

        var scopeDtos = policy.Scopes.Select(s => new HeaderPolicyScopeDto(
            s.PublicId, s.ScopeType.ToString().ToLowerInvariant(), s.StatusCodeRange, s.ExactStatusCode)).ToList();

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
            Convert.ToBase64String(policy.RowVersion));
    }

    /// <summary>
    /// Matches each scope type against the enum ignoring case, so "Range" and "range" both pass;
    /// the range and exact-code values are passed through as given.
    /// </summary>
    private static List<(HeaderPolicyScopeType ScopeType, string? StatusCodeRange, int? ExactStatusCode)> ParseScopes(
        List<Application.Commands.CreateHeaderPolicy.HeaderPolicyScopeInput> scopes)
    {
        var result = new List<(HeaderPolicyScopeType, string?, int?)>();

        foreach (var scope in scopes)
        {
            if (!Enum.TryParse<HeaderPolicyScopeType>(scope.ScopeType, ignoreCase: true, out var scopeType))
            {
                throw new ValidationException(
                    $"Invalid scope type '{scope.ScopeType}'. Must be one of: all, range, exact.",
                    "INVALID_SCOPE_TYPE");
            }

            result.Add(new(scopeType, scope.StatusCodeRange, scope.ExactStatusCode));
        }

        return result;
    }

    private async Task<List<(long OwnerId, Guid PublicId, string Name)>> ResolveHeaderComponentsAsync(
        List<Guid> headerComponentIds,
        long organizationId,
        CancellationToken cancellationToken)
    {
        // An empty id list skips the query and yields no headers.
        if (headerComponentIds.Count == 0) return [];

        // Only live organization-level components of the same organization match, so ids belonging
        // to another organization are reported as missing.
        var components = await _dbContext.HeaderComponents
            .Where(h =>
                headerComponentIds.Contains(h.PublicId)
                && h.OrganizationId == organizationId
                && h.OwnerLevel == HeaderComponentOwnerLevel.Organization
                && !h.IsDeleted)
            .Select(h => new { h.Id, h.PublicId, h.Name })
            .ToListAsync(cancellationToken);

        var foundIds = components.Select(c => c.PublicId).ToHashSet();
        // Every requested id without a match is listed in the error, not just the first.
        var missing = headerComponentIds.Where(id => !foundIds.Contains(id)).ToList();
        if (missing.Count > 0)
        {
            throw new Shared.Exceptions.NotFoundException(
                $"Header component(s) not found: {string.Join(", ", missing)}.",
                "HEADER_COMPONENT_NOT_FOUND");
        }

        // Maps back in request order rather than query order; a repeated id resolves to the same
        // component each time, giving one header per occurrence.
        return headerComponentIds
            .Select(id => components.First(c => c.PublicId == id))
            .Select(c => (c.Id, c.PublicId, c.Name))
            .ToList();
    }
}
