/*
 * Replaces a project-level header policy's name, description, enabled flag, scopes and ordered
 * header list in one request, then returns the updated detail. Every input check runs first: the
 * policy is loaded with its scopes and headers, its name is checked against sibling policies,
 * scope types are parsed, and all referenced header components are fetched in one query. Only
 * after that are the entity and its junction rows changed and saved together, and the resolver's
 * cache for the project is then cleared. The returned DTO is built from the in-memory entity and
 * the resolved component tuples rather than reloaded.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Application.Commands.CreateHeaderPolicy;
using Qualetro.Modules.ApiDesign.Application.Commands.UpdateProjectHeaderPolicy;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Application.Services;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class UpdateProjectHeaderPolicyCommandHandler : ICommandHandler<UpdateProjectHeaderPolicyCommand, HeaderPolicyDetailDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IHeaderPolicyResolver _resolver;

    public UpdateProjectHeaderPolicyCommandHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IHeaderPolicyResolver resolver)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _resolver = resolver;
    }

    public async Task<HeaderPolicyDetailDto> Handle(UpdateProjectHeaderPolicyCommand request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Scopes and Headers are eagerly loaded because the handler later deletes exactly these
        // tracked rows. Without the includes, the removal calls below would see empty collections.
        var policy = await _dbContext.HeaderPolicies
            .Include(h => h.Scopes)
            .Include(h => h.Headers)
            .FirstOrDefaultAsync(h => h.PublicId == request.HeaderPolicyPublicId
                                      && h.ProjectId == projectId
                                      && h.Level == HeaderPolicyLevel.Project
                                      && !h.IsDeleted, cancellationToken);
        if (policy is null)
        {
            throw new NotFoundException("Header policy not found.", "HEADER_POLICY_NOT_FOUND");
        }

        // OriginalValue, NOT CurrentValue for RowVersion concurrency
        _dbContext.Entry(policy).Property(e => e.RowVersion).OriginalValue = request.ExpectedRowVersion;

        // Duplicate name check (excluding self)
        var trimmedName = request.Name.Trim();
        // The same rule as creation, excluding this policy's own Id so an unchanged name passes.
        // The comparison uses the trimmed name.
        var duplicateExists = await _dbContext.HeaderPolicies.AnyAsync(
            h => h.ProjectId == projectId
                 && h.Level == HeaderPolicyLevel.Project
                 && h.Name == trimmedName
                 && h.Id != policy.Id
                 && !h.IsDeleted, cancellationToken);
        if (duplicateExists)
        {
            throw new ConflictException(
                $"Header policy '{trimmedName}' already exists in this project.",
                "HEADER_POLICY_EXISTS");
        }

        // Parse and validate scope inputs
        var parsedScopes = ParseScopes(request.Scopes);

        // Resolve and validate ALL header component IDs in ONE query
        var resolvedComponents = await ResolveHeaderComponentsAsync(request.HeaderComponentIds, projectId, cancellationToken);

        // Update entity
        policy.Update(request.Name, request.Description, request.IsEnabled);
        // Nothing on the entity changes until the scope and component validation above has passed,
        // so a bad scope type or component id throws with the policy untouched.
        policy.SetModified(request.ModifierUserId);

        // Remove old junction rows
        _dbContext.HeaderPolicyScopes.RemoveRange(policy.Scopes);
        // Scopes are replaced wholesale rather than matched against existing ones. The old rows
        // are marked for deletion in the context, and the navigation collection is emptied so it
        // holds only the new scopes.
        policy.ClearScopes();

        foreach (var (scopeType, statusCodeRange, exactStatusCode) in parsedScopes)
        {
            // Each new scope is attached both to the policy's collection and to the DbSet, so the
            // save inserts it and the DTO projection below sees it.
            var newScope = HeaderPolicyScope.Create(policy.Id, scopeType, statusCodeRange, exactStatusCode);
            policy.AddScope(newScope);
            _dbContext.HeaderPolicyScopes.Add(newScope);
        }

        _dbContext.HeaderPolicyHeaders.RemoveRange(policy.Headers);
        policy.ClearHeaders();

        var headerDtos = new List<HeaderPolicyHeaderDto>();
        // The list index becomes the header's order. For example, component ids [B, A] give B
        // order 0 and A order 1, matching the caller's sequence.
        for (var i = 0; i < resolvedComponents.Count; i++)
        {
            var (componentId, componentPublicId, componentName) = resolvedComponents[i];
            var newHeader = HeaderPolicyHeader.Create(policy.Id, componentId, i);
            policy.AddHeader(newHeader);
            _dbContext.HeaderPolicyHeaders.Add(newHeader);
            // The DTO uses the component's public id and name taken from the resolve step, so
            // building the response needs no extra query.
            headerDtos.Add(new HeaderPolicyHeaderDto(newHeader.PublicId, componentPublicId, componentName, i));
        }

        // A single SaveChangesAsync writes the policy update, the junction deletions and the
        // inserts, and it also enforces the RowVersion check set earlier.
        await _dbContext.SaveChangesAsync(cancellationToken);
        // Invalidation happens only after a successful save; a failed save throws before reaching
        // it.
        _resolver.InvalidateCacheForProject(projectId);

        // Scope types are returned lowercased, so a member named Exact is reported as "exact",
        // matching the spelling the parser accepts.
        var scopeDtos = policy.Scopes.Select(s => new HeaderPolicyScopeDto(
            s.PublicId, s.ScopeType.ToString().ToLowerInvariant(), s.StatusCodeRange, s.ExactStatusCode)).ToList();

        // RowVersion is Base64-encoded after the save, so it is whatever value the entity holds
        // once saved.
        return new HeaderPolicyDetailDto(
            policy.PublicId, policy.Name, policy.Description, policy.Priority, policy.IsEnabled,
            scopeDtos, headerDtos, policy.CreatedAt, policy.ModifiedAt,
            Convert.ToBase64String(policy.RowVersion));
    }

    /// <summary>
    /// Only ScopeType is validated, ignoring case, and the first bad value throws. StatusCodeRange
    /// and ExactStatusCode pass through unchanged in input order.
    /// </summary>
    private static List<(HeaderPolicyScopeType ScopeType, string? StatusCodeRange, int? ExactStatusCode)> ParseScopes(
        List<HeaderPolicyScopeInput> scopes)
    {
        var result = new List<(HeaderPolicyScopeType, string?, int?)>();

        foreach (var input in scopes)
        {
            if (!Enum.TryParse<HeaderPolicyScopeType>(input.ScopeType, ignoreCase: true, out var scopeType))
            {
                throw new ValidationException(
                    $"Invalid scope type '{input.ScopeType}'. Must be one of: all, range, exact.",
                    "INVALID_SCOPE_TYPE");
            }

            result.Add((scopeType, input.StatusCodeRange, input.ExactStatusCode));
        }

        return result;
    }

    // ONE DB query for all component IDs — no N+1
    private async Task<List<(long Id, Guid PublicId, string Name)>> ResolveHeaderComponentsAsync(
        List<Guid> headerComponentIds, long projectId, CancellationToken cancellationToken)
    {
        // An empty request list skips the query, and the policy ends up with no headers.
        if (headerComponentIds.Count == 0)
        {
            return [];
        }

        // Contains on the id list becomes one set-membership query. The filters match the
        // single-component lookup: same project, project level, not deleted.
        var components = await _dbContext.HeaderComponents
            .Where(h => headerComponentIds.Contains(h.PublicId)
                        && h.ProjectId == projectId
                        && h.OwnerLevel == HeaderComponentOwnerLevel.Project
                        && !h.IsDeleted)
            .Select(h => new { h.Id, h.PublicId, h.Name })
            .ToListAsync(cancellationToken);

        // Validate ALL IDs were found — missing IDs are a user error
        var foundIds = components.Select(c => c.PublicId).ToHashSet();
        // Missing ids are reported in request order, all of them at once, so the caller sees every
        // bad id in one error.
        var missingIds = headerComponentIds.Where(id => !foundIds.Contains(id)).ToList();
        // Once this check passes, every requested id has a match, so the First lookup in the
        // return cannot fail. A repeated id yields repeated entries; for example, [A, B, A] gives
        // three tuples and therefore three headers.
        if (missingIds.Count > 0)
        {
            throw new NotFoundException(
                $"Header component(s) not found: {string.Join(", ", missingIds)}.",
                "HEADER_COMPONENT_NOT_FOUND");
        }

        // Return in the order the caller specified (preserved by HeaderPolicyHeader.Order)
        return headerComponentIds
            .Select(id => components.First(c => c.PublicId == id))
            .Select(c => (c.Id, c.PublicId, c.Name))
            .ToList();
    }
}
