/*
 * Serves SCIM list requests for the groups and the users of one organization: each handler
 * resolves the organization by slug, applies at most one parsed filter, counts the matches, then
 * returns a page ordered by internal id and mapped to SCIM resources. Both handlers share the same
 * paging rules: StartIndex is one-based and raised to at least 1, and Count is clamped to 0..200.
 * Total reflects all filtered rows, while the last result value is the number actually returned.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Application.Queries.Scim.ListScimGroups;
using Qualetro.Modules.Identity.Application.Queries.Scim.ListScimUsers;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Modules.Identity.Infrastructure.Services.Scim;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers.Scim;

public class ListScimGroupsQueryHandler : IQueryHandler<ListScimGroupsQuery, ListScimGroupsResult>
{
    private readonly IdentityDbContext _dbContext;
    private readonly IScimFilterParser _filterParser;
    private readonly IScimBaseUrlProvider _baseUrlProvider;

    public ListScimGroupsQueryHandler(IdentityDbContext dbContext, IScimFilterParser filterParser, IScimBaseUrlProvider baseUrlProvider)
    {
        _dbContext = dbContext;
        _filterParser = filterParser;
        _baseUrlProvider = baseUrlProvider;
    }

    public async Task<ListScimGroupsResult> Handle(ListScimGroupsQuery request, CancellationToken cancellationToken)
    {
        var organization = await _dbContext.Organizations.AsNoTracking()
            .FirstOrDefaultAsync(o => o.Slug == request.OrganizationSlug && !o.IsDeleted, cancellationToken)
            ?? throw new NotFoundException("Organization not found.", "ORGANIZATION_NOT_FOUND");

        // When Parse returns null, the query below runs unfiltered.
        ScimFilter? filter = _filterParser.Parse(request.Filter);

        var query = _dbContext.ScimGroups.AsNoTracking()
            .Include(g => g.Members)
                .ThenInclude(m => m.OrganizationMember)
                    .ThenInclude(om => om.User)
            .Where(g => g.OrganizationId == organization.Id && !g.IsDeleted);

        if (filter is not null)
        {
            // Groups accept only externalId and displayName filters, each compared for exact
            // equality; any other parsed field throws ScimInvalidFilterException.
            query = filter.Field switch
            {
                ScimFilterField.ExternalId => query.Where(g => g.ExternalId == filter.Value),
                ScimFilterField.DisplayName => query.Where(g => g.DisplayName == filter.Value),
                _ => throw new ScimInvalidFilterException($"Field {filter.Field} is not supported for Groups.")
            };
        }

        // For example, StartIndex 0 becomes 1 and Count 500 becomes 200; Count 0 returns no
        // resources but still reports the total.
        int startIndex = Math.Max(1, request.StartIndex);
        int count = Math.Clamp(request.Count, 0, 200);

        // Counted after filtering and before paging, so the total covers every matching group, not
        // just this page.
        int total = await query.CountAsync(cancellationToken);

        // Ordering by Id gives Skip and Take a stable order across pages; StartIndex 11 with Count
        // 10 skips 10 rows and returns rows 11 to 20.
        List<Domain.Entities.ScimGroup> groups = await query
            .OrderBy(g => g.Id)
            .Skip(startIndex - 1)
            .Take(count)
            .ToListAsync(cancellationToken);

        string baseUrl = _baseUrlProvider.GetBaseUrl(organization.Slug);

        // Member pairs are built in memory from the included graph, in the same shape the
        // single-group handler uses.
        var resources = groups.Select(g =>
        {
            var groupMembers = g.Members
                .Select(m => (m.OrganizationMember.PublicId, m.OrganizationMember.User.Email))
                .ToList();

            return ScimGroupMapper.ToResource(g, groupMembers, baseUrl);
        }).ToList();

        // The returned count is the page's actual size, which can be below Count on the last page.
        return new ListScimGroupsResult(resources, total, startIndex, resources.Count);
    }
}

public class ListScimUsersQueryHandler : IQueryHandler<ListScimUsersQuery, ListScimUsersResult>
{
    private readonly IdentityDbContext _dbContext;
    private readonly IScimFilterParser _filterParser;
    private readonly IScimBaseUrlProvider _baseUrlProvider;

    public ListScimUsersQueryHandler(IdentityDbContext dbContext, IScimFilterParser filterParser, IScimBaseUrlProvider baseUrlProvider)
    {
        _dbContext = dbContext;
        _filterParser = filterParser;
        _baseUrlProvider = baseUrlProvider;
    }

    public async Task<ListScimUsersResult> Handle(ListScimUsersQuery request, CancellationToken cancellationToken)
    {
        var organization = await _dbContext.Organizations.AsNoTracking()
            .FirstOrDefaultAsync(o => o.Slug == request.OrganizationSlug && !o.IsDeleted, cancellationToken)
            ?? throw new NotFoundException("Organization not found.", "ORGANIZATION_NOT_FOUND");

        ScimFilter? filter = _filterParser.Parse(request.Filter);

        var query = _dbContext.OrganizationMembers.AsNoTracking()
            .Include(m => m.User)
            .Where(m => m.OrganizationId == organization.Id);

        if (filter is not null)
        {
            // The userName and email filters both match against User.Email, with the filter value
            // lowercased first while the stored Email is compared as is; externalId matches the
            // member's ExternalId exactly.
            query = filter.Field switch
            {
                ScimFilterField.UserName => query.Where(m => m.User.Email == filter.Value.ToLower()),
                ScimFilterField.Email => query.Where(m => m.User.Email == filter.Value.ToLower()),
                ScimFilterField.ExternalId => query.Where(m => m.ExternalId == filter.Value),
                _ => throw new ScimInvalidFilterException($"Field {filter.Field} is not supported for Users.")
            };
        }

        int startIndex = Math.Max(1, request.StartIndex);
        int count = Math.Clamp(request.Count, 0, 200);

        // As with groups, the total counts every filtered member before paging.
        int total = await query.CountAsync(cancellationToken);

        List<Domain.Entities.OrganizationMember> members = await query
            .OrderBy(m => m.Id)
            .Skip(startIndex - 1)
            .Take(count)
            .ToListAsync(cancellationToken);

        string baseUrl = _baseUrlProvider.GetBaseUrl(organization.Slug);

        var resources = members.Select(m => ScimUserMapper.ToResource(m.User, m, baseUrl)).ToList();

        return new ListScimUsersResult(resources, total, startIndex, resources.Count);
    }
}
