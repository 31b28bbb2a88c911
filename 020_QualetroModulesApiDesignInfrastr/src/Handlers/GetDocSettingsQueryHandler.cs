/*
 * Answers a read query for an API specification's documentation settings by first resolving the
 * caller's project from a second database context and then reading the specification scoped to
 * that project. The settings come back as a DTO, or the query fails with a not-found error.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetDocSettings;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetDocSettingsQueryHandler : IQueryHandler<GetDocSettingsQuery, DocSettingsDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public GetDocSettingsQueryHandler(ApiDesignDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<DocSettingsDto> Handle(GetDocSettingsQuery request, CancellationToken cancellationToken)
    {
        // The specification lookup below filters on this resolved internal project id, so a spec
        // that belongs to another project is not returned.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // No tracking and projecting in the query keep this read-only and fetch only the settings
        // columns.
        var dto = await _dbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new DocSettingsDto(
                s.PublicId,
                s.LogoUrl,
                s.PrimaryColor,
                s.AccentColor,
                s.FooterText,
                s.AccessLevel,
                s.PublicSlug))
            .FirstOrDefaultAsync(cancellationToken);

        // A missing spec and a spec in another project both end here with the same not-found code.
        if (dto == null)
        {
            throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");
        }

        return dto;
    }
}
