/*
 * Creates a header policy under an API specification and returns its full detail DTO. Handle first
 * resolves the project within the caller's organization and confirms the spec belongs to it. It
 * then checks name uniqueness, scope types and header component ids before any write, so bad input
 * fails without touching the database. Inside an execution strategy and a transaction it saves the
 * policy first, then adds its scopes and ordered header links, saves again and commits. After the
 * commit it clears the resolver's cache for the spec and builds the response from the tracked
 * entities.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.CreateHeaderPolicy;
using Qualetro.Modules.ApiDesign.Application.Services;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class CreateHeaderPolicyCommandHandler(
    ApiDesignDbContext dbContext,
    ProjectsDbContext projectsDbContext,
    IHeaderPolicyResolver resolver) : ICommandHandler<CreateHeaderPolicyCommand, HeaderPolicyDetailDto>
{
    public async Task<HeaderPolicyDetailDto> Handle(CreateHeaderPolicyCommand request, CancellationToken cancellationToken)
    {
        long projectId = await projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Filtering by projectId as well as PublicId means a spec from another project is reported
        // as not found rather than exposed.
        var spec = await dbContext.ApiSpecifications
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (spec is null)
        {
            throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");
        }

        // Pre-transaction validation
        string trimmedName = request.Name.Trim();

        // Only non-deleted policies are compared against the trimmed name, so a soft-deleted
        // policy's name can be reused.
        bool nameExists = await dbContext.HeaderPolicies
            .AnyAsync(h => h.ApiSpecificationId == spec.Id && h.Name == trimmedName && !h.IsDeleted, cancellationToken);
        if (nameExists)
        {
            throw new ConflictException($"Header policy '{trimmedName}' already exists in this specification.", "HEADER_POLICY_EXISTS");
        }

        List<(HeaderPolicyScopeType ScopeType, string? Range, int? Exact)> parsedScopes = ParseScopes(request.Scopes);

        List<(long DbId, Guid PublicId, string Name)> headerComponentMappings =
            await ResolveHeaderComponentsAsync(request.HeaderComponentIds, spec.Id, cancellationToken);

        // The new policy's priority is the count of active policies in the spec, e.g. three
        // existing policies give it priority 3.
        int nextPriority = await dbContext.HeaderPolicies
            .CountAsync(h => h.ApiSpecificationId == spec.Id && !h.IsDeleted, cancellationToken);

        HeaderPolicy policy = HeaderPolicy.Create(spec.Id, request.Name, request.Description, nextPriority, isEnabled: true);
        policy.SetCreated(request.CreatorUserId);

        var scopeDtos = new List<HeaderPolicyScopeDto>();
        var headerDtos = new List<HeaderPolicyHeaderDto>();

        var strategy = dbContext.Database.CreateExecutionStrategy();
        // The transaction is opened inside the strategy's delegate so a retrying strategy can
        // replay the whole unit of work.
        await strategy.ExecuteAsync(async () =>
        {
            await using var tx = await dbContext.Database.BeginTransactionAsync(cancellationToken);

            dbContext.HeaderPolicies.Add(policy);
            // The policy is inserted first so the scopes and header links below are created from
            // its Id after the insert.
            await dbContext.SaveChangesAsync(cancellationToken);

            // Scopes
            foreach ((HeaderPolicyScopeType scopeType, string? range, int? exact) in parsedScopes)
            {
                HeaderPolicyScope scope = HeaderPolicyScope.Create(policy.Id, scopeType, range, exact);
                policy.AddScope(scope);
                dbContext.HeaderPolicyScopes.Add(scope);
            }

            // Headers — persist to database
            for (int i = 0; i < headerComponentMappings.Count; i++)
            {
                var (dbId, publicId, _) = headerComponentMappings[i];
                // The loop index is the header's position and is reused as the order value in the
                // returned DTO.
                HeaderPolicyHeader link = HeaderPolicyHeader.Create(policy.Id, dbId, i);
                policy.AddHeader(link);
                dbContext.HeaderPolicyHeaders.Add(link);

                headerDtos.Add(new HeaderPolicyHeaderDto(link.PublicId, publicId, headerComponentMappings[i].Name, i));
            }

            await dbContext.SaveChangesAsync(cancellationToken);
            // If anything throws before this commit, disposing tx leaves both saves uncommitted.
            await tx.CommitAsync(cancellationToken);
        });

        // Runs only after a successful commit, so the cache is not cleared for a policy that was
        // never stored.
        resolver.InvalidateCache(spec.Id);

        foreach (var scope in policy.Scopes)
        {
            // The enum name is lowercased for the response, e.g. Range becomes "range".
            scopeDtos.Add(new HeaderPolicyScopeDto(
                scope.PublicId, scope.ScopeType.ToString().ToLowerInvariant(), scope.StatusCodeRange, scope.ExactStatusCode));
        }

        return new HeaderPolicyDetailDto(
            policy.PublicId, policy.Name, policy.Description, policy.Priority, policy.IsEnabled,
            scopeDtos, headerDtos,
            policy.CreatedAt, policy.ModifiedAt, Convert.ToBase64String(policy.RowVersion));
    }

    private static List<(HeaderPolicyScopeType, string? Range, int? Exact)> ParseScopes(List<HeaderPolicyScopeInput> scopes)
    {
        var parsed = new List<(HeaderPolicyScopeType, string?, int?)>();
        foreach (var s in scopes)
        {
            // With ignoreCase, "RANGE" and "range" both parse.
            if (!Enum.TryParse(s.ScopeType, ignoreCase: true, out HeaderPolicyScopeType scopeType))
            {
                throw new ValidationException($"Invalid scope type '{s.ScopeType}'. Must be one of: all, range, exact.", "INVALID_SCOPE_TYPE");
            }

            parsed.Add((scopeType, s.StatusCodeRange, s.ExactStatusCode));
        }
        return parsed;
    }

    private async Task<List<(long DbId, Guid PublicId, string Name)>> ResolveHeaderComponentsAsync(
        List<Guid> headerComponentIds, long specId, CancellationToken cancellationToken)
    {
        // An empty id list returns at once and skips the query.
        if (headerComponentIds.Count == 0)
        {
            return [];
        }

        var components = await dbContext.HeaderComponents
            .Where(h => headerComponentIds.Contains(h.PublicId) && h.ApiSpecificationId == specId && !h.IsDeleted)
            .Select(h => new { h.Id, h.PublicId, h.Name })
            .ToListAsync(cancellationToken);

        var foundIds = components.Select(c => c.PublicId).ToHashSet();
        // Every unmatched id is gathered so one error can name them all.
        var missing = headerComponentIds.Where(id => !foundIds.Contains(id)).ToList();
        if (missing.Count > 0)
        {
            throw new NotFoundException($"Header component(s) not found: {string.Join(", ", missing)}.", "HEADER_COMPONENT_NOT_FOUND");
        }

        // The result follows the request's id order, not the query's, so positions match the
        // caller's order. A repeated id yields a repeated entry.
        return headerComponentIds.Select(id => components.First(c => c.PublicId == id)).Select(c => (c.Id, c.PublicId, c.Name)).ToList();
    }
}
