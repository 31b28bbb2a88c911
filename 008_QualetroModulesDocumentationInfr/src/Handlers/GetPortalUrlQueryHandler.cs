/*
 * Returns a documentation's public portal URL together with its custom domain and DNS verification
 * state. It scopes the lookup by project, reads the documentation without tracking, and asks the
 * portal URL service for the public address.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Documentation.Application.Queries.GetPortalUrl;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Documentation.Infrastructure.Portal;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

public class GetPortalUrlQueryHandler : IQueryHandler<GetPortalUrlQuery, GetPortalUrlResult>
{
    private readonly DocumentationDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IPortalUrlService _portalUrlService;

    public GetPortalUrlQueryHandler(
        DocumentationDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IPortalUrlService portalUrlService)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _portalUrlService = portalUrlService;
    }

    public async Task<GetPortalUrlResult> Handle(GetPortalUrlQuery request, CancellationToken cancellationToken)
    {
        // The documentation query below filters on this internal id, so documentation from other
        // projects cannot be reached through this project's public id.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);

        // Soft-deleted and cross-project rows are treated as absent, and NotFoundException is
        // thrown.
        var documentation = await _dbContext.Documentations
            .AsNoTracking()
            .FirstOrDefaultAsync(d => d.PublicId == request.DocumentationPublicId && d.ProjectId == projectId && !d.IsDeleted, cancellationToken)
            ?? throw new NotFoundException("Documentation not found.", "DOCUMENTATION_NOT_FOUND");

        var portalInfo = await _portalUrlService.GetPortalUrlAsync(documentation.Id, cancellationToken);

        // CustomDomainStatus is returned as its enum name via ToString without lowercasing. This
        // differs from the build status in the settings query.
        return new GetPortalUrlResult(
            portalInfo.PublicUrl,
            documentation.CustomDomain,
            documentation.CustomDomainStatus.ToString(),
            documentation.DnsVerificationToken,
            documentation.DnsVerificationError);
    }
}
