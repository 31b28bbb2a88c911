/*
 * Updates the public documentation settings of one API specification. It first resolves the
 * project's internal id from the projects context, then loads the specification only within that
 * project. Before changing anything, it sets the caller's expected row version and rejects a
 * public slug already used by another specification in the same project. It then applies the
 * branding, access level and slug changes, saves, and returns the stored values.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.UpdateDocSettings;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Qualetro.Modules.Projects.Infrastructure.Data;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class UpdateDocSettingsCommandHandler : ICommandHandler<UpdateDocSettingsCommand, DocSettingsDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public UpdateDocSettingsCommandHandler(ApiDesignDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<DocSettingsDto> Handle(UpdateDocSettingsCommand request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Matching on both the public id and the resolved project id means a specification that
        // belongs to another project is treated as not found.
        var spec = await _dbContext.ApiSpecifications
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .FirstOrDefaultAsync(cancellationToken);

        if (spec == null)
        {
            throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");
        }

        // Concurrency check
        _dbContext.Entry(spec).Property(e => e.RowVersion).OriginalValue = request.ExpectedRowVersion;

        // Slug Conflict Check
        if (!string.IsNullOrWhiteSpace(request.PublicSlug))
        {
            // Excluding the specification's own id lets a request resubmit its current slug
            // without a conflict. A null or whitespace slug skips this check entirely.
            var hasSlugConflict = await _dbContext.ApiSpecifications
                .Where(s => s.ProjectId == projectId && s.PublicSlug == request.PublicSlug && s.Id != spec.Id)
                .AnyAsync(cancellationToken);

            if (hasSlugConflict)
            {
                throw new ConflictException("This slug is already in use by another specification in this project.", "SLUG_ALREADY_EXISTS");
            }
        }

        spec.UpdateBranding(request.LogoUrl, request.PrimaryColor, request.AccentColor, request.FooterText);
        spec.UpdateAccessLevel(request.AccessLevel);
        spec.SetPublicSlug(request.PublicSlug);

        await _dbContext.SaveChangesAsync(cancellationToken);

        // The DTO is built from the entity after saving, so it reflects what the update methods
        // stored rather than the raw request values.
        return new DocSettingsDto(
            spec.PublicId,
            spec.LogoUrl,
            spec.PrimaryColor,
            spec.AccentColor,
            spec.FooterText,
            spec.AccessLevel,
            spec.PublicSlug);
    }
}
