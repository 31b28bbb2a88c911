/*
 * Lists an organization's teams, looked up by the organization's public id. It first loads the
 * organization to turn that public id into the internal id that teams reference, then queries
 * those teams sorted by name.
 */
using Qualetro.Modules.Identity.Application.Queries.GetOrganizationTeams;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers;

public class GetOrganizationTeamsQueryHandler(IdentityDbContext dbContext) : IQueryHandler<GetOrganizationTeamsQuery, IReadOnlyList<TeamDto>>
{
    public async Task<IReadOnlyList<TeamDto>> Handle(GetOrganizationTeamsQuery request, CancellationToken cancellationToken)
    {
        var organization = await dbContext.Organizations
            .AsNoTracking()
            .FirstOrDefaultAsync(o => o.PublicId == request.OrganizationPublicId, cancellationToken);
        // A missing organization throws instead of returning an empty list, so an empty result
        // always means an existing organization with no teams.
        if (organization == null)
            throw new NotFoundException("Organization not found.", "ORGANIZATION_NOT_FOUND");

        return await dbContext.Teams
            .AsNoTracking()
            .Where(t => t.OrganizationId == organization.Id)
            .OrderBy(t => t.Name)
            .Select(t => new TeamDto(t.PublicId, t.Name, t.Description, t.Members.Count, t.Projects.Count, t.CreatedAt))
            .ToListAsync(cancellationToken);
    }
}
