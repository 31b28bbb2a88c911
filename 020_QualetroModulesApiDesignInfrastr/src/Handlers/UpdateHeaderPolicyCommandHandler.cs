/*
 * Updates one header policy of an API specification by rewriting its fields and replacing all of
 * its scopes and headers. The project, then the specification inside that project, then the
 * non-deleted policy inside that specification are looked up in turn. Each lookup throws when
 * nothing matches. Name uniqueness, scope types and header components are all checked before any
 * entity is changed, so a rejected request leaves the tracked policy untouched. One save persists
 * everything, and then the resolver's cache for the specification is invalidated and a detail DTO
 * is built from the saved policy.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.UpdateHeaderPolicy;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class UpdateHeaderPolicyCommandHandler : ICommandHandler<UpdateHeaderPolicyCommand, HeaderPolicyDetailDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly Qualetro.Modules.ApiDesign.Application.Services.IHeaderPolicyResolver _resolver;

    public UpdateHeaderPolicyCommandHandler(ApiDesignDbContext dbContext, ProjectsDbContext projectsDbContext, Qualetro.Modules.ApiDesign.Application.Services.IHeaderPolicyResolver resolver)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _resolver = resolver;
    }

    public async Task<HeaderPolicyDetailDto> Handle(UpdateHeaderPolicyCommand request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Resolve spec
        var spec = await _dbContext.ApiSpecifications
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken);

        // The specification is filtered by project as well as by public id, so a specification
        // belonging to another project is reported as not found.
        if (spec == null)
        {
            throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");
        }

        // Load policy with children
        var policy = await _dbContext.HeaderPolicies
            .Include(h => h.Scopes)
            .Include(h => h.Headers)
            .FirstOrDefaultAsync(h =>
                h.PublicId == request.HeaderPolicyPublicId &&
                h.ApiSpecificationId == spec.Id &&
                !h.IsDeleted,
                cancellationToken);

        if (policy == null)
        {
            throw new NotFoundException("Header policy not found.", "HEADER_POLICY_NOT_FOUND");
        }

        // Replacing the loaded original RowVersion with the client's expected value makes EF Core
        // compare the row against what the client last saw, not against what this request just
        // read.
        _dbContext.Entry(policy).Property(e => e.RowVersion).OriginalValue = request.ExpectedRowVersion;

        // Check for duplicate name (excluding self)
        var trimmedName = request.Name.Trim();
        // Excluding the policy's own id lets a policy keep its current name, and soft-deleted
        // policies do not block a name.
        var nameExists = await _dbContext.HeaderPolicies.AnyAsync(h =>
                h.ApiSpecificationId == spec.Id &&
                h.Name == trimmedName &&
                h.Id != policy.Id &&
                !h.IsDeleted,
            cancellationToken);

        if (nameExists)
        {
            throw new ConflictException($"Header policy '{trimmedName}' already exists in this specification.", "HEADER_POLICY_EXISTS");
        }

        // Parse scopes early
        var parsedScopes = ParseScopes(request.Scopes);

        // Resolve header components before mutation
        var resolvedHeaders = await ResolveHeaderComponentsAsync(request.HeaderComponentIds, spec.Id, cancellationToken);

        // Update policy
        policy.Update(request.Name, request.Description, request.IsEnabled);
        policy.SetModified(request.ModifierUserId);

        // Remove old children
        _dbContext.HeaderPolicyScopes.RemoveRange(policy.Scopes);
        policy.ClearScopes();

        foreach (var (scopeType, statusCodeRange, exactStatusCode) in parsedScopes)
        {
            var scope = HeaderPolicyScope.Create(policy.Id, scopeType, statusCodeRange, exactStatusCode);
            policy.AddScope(scope);
            _dbContext.HeaderPolicyScopes.Add(scope);
        }

        _dbContext.HeaderPolicyHeaders.RemoveRange(policy.Headers);
        policy.ClearHeaders();

        var headerDtos = new List<HeaderPolicyHeaderDto>();
        // The loop index becomes each header's position, so the request order is kept; for
        // components [B, A], B gets position 0 and A gets position 1.
        for (var i = 0; i < resolvedHeaders.Count; i++)
        {
            var (componentId, publicId, name) = resolvedHeaders[i];
            var header = HeaderPolicyHeader.Create(policy.Id, componentId, i);
            policy.AddHeader(header);
            _dbContext.HeaderPolicyHeaders.Add(header);
            headerDtos.Add(new HeaderPolicyHeaderDto(header.PublicId, publicId, name, i));
        }

        // Scope and header replacement, the field update and the concurrency check all go through
        // this single save, and any failure surfaces here.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // The cache is cleared only after a successful save; if the save throws, cached results
        // for the specification are left in place.
        _resolver.InvalidateCache(spec.Id);

        // Scope types are emitted as lowercase enum names, matching the all, range and exact
        // spellings that ParseScopes accepts case-insensitively.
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
    /// Scope type text is converted case-insensitively, and the first unrecognised value throws a
    /// ValidationException. Ranges and exact codes are passed through here without checks.
    /// </summary>
    private static List<(HeaderPolicyScopeType scopeType, string? statusCodeRange, int? exactStatusCode)> ParseScopes(
        List<Qualetro.Modules.ApiDesign.Application.Commands.CreateHeaderPolicy.HeaderPolicyScopeInput> scopes)
    {
        var result = new List<(HeaderPolicyScopeType, string?, int?)>();

        foreach (var scope in scopes)
        {
            if (!Enum.TryParse<HeaderPolicyScopeType>(scope.ScopeType, ignoreCase: true, out var scopeType))
            {
                throw new ValidationException($"Invalid scope type '{scope.ScopeType}'. Must be one of: all, range, exact.", "INVALID_SCOPE_TYPE");
            }

            result.Add((scopeType, scope.StatusCodeRange, scope.ExactStatusCode));
        }

        return result;
    }

    /// <summary>
    /// Header component ids are mapped to database ids and names, and the result keeps the order of
    /// the request list. An empty list returns at once without a query. A component in another
    /// specification or soft-deleted counts as missing, and every missing id is listed in one
    /// NotFoundException.
    /// </summary>
    private async Task<List<(long Id, Guid PublicId, string Name)>> ResolveHeaderComponentsAsync(
        List<Guid> headerComponentIds, long specId, CancellationToken cancellationToken)
    {
        if (headerComponentIds.Count == 0)
        {
            return new List<(long, Guid, string)>();
        }

        var components = await _dbContext.HeaderComponents
            .Where(h => headerComponentIds.Contains(h.PublicId) && h.ApiSpecificationId == specId && !h.IsDeleted)
            .Select(h => new { h.Id, h.PublicId, h.Name })
            .ToListAsync(cancellationToken);

        var foundIds = components.Select(c => c.PublicId).ToHashSet();
        var notFound = headerComponentIds.Where(id => !foundIds.Contains(id)).ToList();

        if (notFound.Count > 0)
        {
            throw new NotFoundException($"Header component(s) not found: {string.Join(", ", notFound)}.", "HEADER_COMPONENT_NOT_FOUND");
        }

        // The query returns rows in database order, so each requested id is looked up again. A
        // repeated id yields one entry per occurrence.
        return headerComponentIds.Select(id =>
        {
            var c = components.First(c => c.PublicId == id);
            return (c.Id, c.PublicId, c.Name);
        }).ToList();
    }
}
