/*
 * Lists every domain stored for one organization as DTOs, ordered by creation time. Handle
 * resolves the organization by public id and throws NotFoundException if it is missing. It then
 * loads that organization's domains without tracking and maps each one through DomainMapper.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Application.Queries.GetVerifiedDomains;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers.Domains
{
    public class GetVerifiedDomainsQueryHandler
        : IQueryHandler<GetVerifiedDomainsQuery, IReadOnlyList<VerifiedDomainDto>>
    {
        private readonly IdentityDbContext _dbContext;

        public GetVerifiedDomainsQueryHandler(IdentityDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        public async Task<IReadOnlyList<VerifiedDomainDto>> Handle(
            GetVerifiedDomainsQuery request,
            CancellationToken cancellationToken)
        {
            // A missing organization is reported as an error, which is distinct from an
            // organization that has no domains.
            var organization = await _dbContext.Organizations
                .AsNoTracking()
                .FirstOrDefaultAsync(o => o.PublicId == request.OrganizationPublicId, cancellationToken);

            if (organization is null)
            {
                throw new NotFoundException(
                    $"Organization with Id {request.OrganizationPublicId} not found.",
                    "ORGANIZATION_NOT_FOUND");
            }

            // Read without tracking because nothing is modified. The oldest entries come first. An
            // organization with no domains gets an empty list rather than an exception.
            var domains = await _dbContext.VerifiedDomains
                .AsNoTracking()
                .Where(d => d.OrganizationId == organization.Id)
                .OrderBy(d => d.CreatedAt)
                .ToListAsync(cancellationToken);

            return domains.Select(DomainMapper.ToDto).ToList();
        }
    }
}
