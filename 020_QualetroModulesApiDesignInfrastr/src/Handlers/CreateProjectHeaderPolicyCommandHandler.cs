/*
 * Creates a project-level header policy with its status-code scopes and an ordered list of header
 * components. Name uniqueness, scope type parsing and component lookup all run before anything is
 * written, so invalid input fails without side effects. The policy's priority is the number of
 * live project policies. Writing happens in one transaction: the policy is saved first to obtain
 * its Id, then the scope and header-link rows are saved. After that the project's cached policy
 * resolution is invalidated and a detail DTO is built.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Qualetro.Modules.ApiDesign.Application.Commands.CreateHeaderPolicy;
using Qualetro.Modules.ApiDesign.Application.Commands.CreateProjectHeaderPolicy;
using Qualetro.Modules.ApiDesign.Application.Services;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class CreateProjectHeaderPolicyCommandHandler(
    ApiDesignDbContext dbContext,
    ProjectsDbContext projectsDbContext,
    IHeaderPolicyResolver resolver)
    : ICommandHandler<CreateProjectHeaderPolicyCommand, HeaderPolicyDetailDto>
{
    public async Task<HeaderPolicyDetailDto> Handle(
        CreateProjectHeaderPolicyCommand request,
        CancellationToken cancellationToken)
    {
        var projectId = await projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId, request.OrganizationId, cancellationToken);

        var trimmedName = request.Name.Trim();

        var nameExists = await dbContext.HeaderPolicies
            .AnyAsync(h =>
                h.ProjectId == projectId &&
                h.Level == HeaderPolicyLevel.Project &&
                h.Name == trimmedName &&
                !h.IsDeleted,
                cancellationToken);

        if (nameExists)
        {
            throw new ConflictException(
                $"Header policy '{trimmedName}' already exists in this project.",
                "HEADER_POLICY_EXISTS");
        }

        // Validate and parse scope inputs. Empty scopes list is valid.
        var parsedScopes = ParseScopes(request.Scopes);

        // Resolve HeaderComponent references (unknown IDs are rejected)
        var headerComponentMappings = await ResolveHeaderComponentsAsync(
            request.HeaderComponentIds, projectId, cancellationToken);

        // Priority is the count of live project-level policies, so the new policy goes after them:
        // with three existing policies it gets priority 3. The count is read before the
        // transaction starts.
        var priority = await dbContext.HeaderPolicies.CountAsync(
            h => h.ProjectId == projectId && h.Level == HeaderPolicyLevel.Project && !h.IsDeleted,
            cancellationToken);

        var policy = HeaderPolicy.CreateForProject(
            projectId,
            request.Name,
            priority: priority,
            description: request.Description);

        policy.SetCreated(request.CreatorUserId);

        var headerDtos = new List<HeaderPolicyHeaderDto>();

        // The transaction runs inside the execution strategy so that, with a retrying strategy,
        // the whole delegate (both saves and the commit) is re-run as a unit. Without this, a
        // single statement could be retried in the middle of the transaction.
        var strategy = dbContext.Database.CreateExecutionStrategy();
        await strategy.ExecuteAsync(async () =>
        {
            // If the second save fails, disposing the uncommitted transaction rolls back the
            // policy row, so no policy is left without its scopes and headers.
            await using var tx = await dbContext.Database.BeginTransactionAsync(cancellationToken);

            dbContext.HeaderPolicies.Add(policy);
            await dbContext.SaveChangesAsync(cancellationToken);

            // Leaf inserts need policy.Id which only exists after the first save.
            foreach (var (scopeType, range, exact) in parsedScopes)
            {
                var scope = HeaderPolicyScope.Create(policy.Id, scopeType, range, exact);
                policy.AddScope(scope);
                dbContext.HeaderPolicyScopes.Add(scope);
            }

            // The loop index becomes the header's position, so headers keep the order of
            // request.HeaderComponentIds: the first id gets position 0, the second 1.
            for (var i = 0; i < headerComponentMappings.Count; i++)
            {
                var (id, publicId, _) = headerComponentMappings[i];
                var phRel = HeaderPolicyHeader.Create(policy.Id, id, i);
                policy.AddHeader(phRel);
                dbContext.HeaderPolicyHeaders.Add(phRel);
                headerDtos.Add(new HeaderPolicyHeaderDto(
                    phRel.PublicId,
                    publicId,
                    headerComponentMappings[i].Name,
                    i));
            }

            await dbContext.SaveChangesAsync(cancellationToken);
            await tx.CommitAsync(cancellationToken);
        });

        // Invalidate the policy resolver cache for the project
        resolver.InvalidateCacheForProject(projectId);

        // Scopes are read from policy.Scopes, which AddScope filled inside the transaction.
        var scopeDtos = policy.Scopes.Select(s => new HeaderPolicyScopeDto(
            s.PublicId,
            s.ScopeType.ToString().ToLowerInvariant(),
            s.StatusCodeRange,
            s.ExactStatusCode)).ToList();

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
    /// Only the scope type is checked here. Range and exact code values pass through unchanged, in
    /// input order, and the first unrecognised type throws for the whole request.
    /// </summary>
    private static List<(HeaderPolicyScopeType Type, string? Range, int? Exact)> ParseScopes(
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

    private async Task<List<(long Id, Guid PublicId, string Name)>> ResolveHeaderComponentsAsync(
        List<Guid> headerComponentIds,
        long projectId,
        CancellationToken cancellationToken)
    {
        // An empty id list skips the query and yields no headers.
        if (headerComponentIds.Count == 0)
        {
            return [];
        }

        // Only live project-level components of the same project qualify, so an id from another
        // project is reported as not found.
        var components = await dbContext.HeaderComponents
            .Where(h => headerComponentIds.Contains(h.PublicId)
                       && h.ProjectId == projectId
                       && h.OwnerLevel == HeaderComponentOwnerLevel.Project
                       && !h.IsDeleted)
            .Select(h => new { h.Id, h.PublicId, h.Name })
            .ToListAsync(cancellationToken);

        var foundIds = components.Select(c => c.PublicId).ToHashSet();
        // Every missing id is collected so the error names all of them, not just the first.
        var notFound = headerComponentIds.Where(id => !foundIds.Contains(id)).ToList();

        if (notFound.Count > 0)
        {
            throw new NotFoundException(
                $"Header component(s) not found: {string.Join(", ", notFound)}.",
                "HEADER_COMPONENT_NOT_FOUND");
        }

        // Results are re-ordered to follow the request list, because the query returns rows in no
        // guaranteed order. An id listed twice yields two entries for the same component.
        return headerComponentIds
            .Select(id => components.First(c => c.PublicId == id))
            .Select(c => (c.Id, c.PublicId, c.Name))
            .ToList();
    }
}
