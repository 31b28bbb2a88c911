/*
 * Serves documentation for one API specification version, for both an authenticated query and a
 * public query, through one shared routine. That routine looks up the project, then the
 * specification, then the version. Each lookup is narrowed by the internal id found in the step
 * before it, and each reads only a few columns without tracking. The version must then pass checks
 * on its status, publish target and snapshot, and public requests must also pass checks on target
 * and access level. Any failed step throws a coded exception; otherwise a DocumentationDto is
 * built, with branding only when some is set.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetDocumentation;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

/// <summary>
/// Resolves the Project by PublicId, then resolves the spec and version.
/// Explicit Project + Spec lookup is performed because the Projects module
/// DbContext instance is separate from this module's context — relying on
/// EF navigation across DbContext boundaries is not supported.
/// </summary>
public class GetDocumentationQueryHandler :
    IQueryHandler<GetDocumentationQuery, DocumentationDto>,
    IQueryHandler<GetPublicDocumentationQuery, DocumentationDto>
{
    // Public requests bypass the global query filters and check `!IsDeleted`
    // explicitly on every lookup; all other requests keep the filters.
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public GetDocumentationQueryHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    /// <summary>
    /// Authenticated path: the global query filters stay active on all three lookups.
    /// </summary>
    public Task<DocumentationDto> Handle(GetDocumentationQuery request, CancellationToken cancellationToken)
        => HandleCoreAsync(request.ProjectPublicId, request.SpecPublicId, request.VersionPublicId, isPublicRequest: false, cancellationToken);

    /// <summary>
    /// Public path: the flag turns on the extra checks on publish target and access level further
    /// down.
    /// </summary>
    public Task<DocumentationDto> Handle(GetPublicDocumentationQuery request, CancellationToken cancellationToken)
        => HandleCoreAsync(request.ProjectPublicId, request.SpecPublicId, request.VersionPublicId, isPublicRequest: true, cancellationToken);

    /// <summary>
    /// The three lookups must run in this order, because each query needs the Id returned by the
    /// one before it.
    /// </summary>
    private async Task<DocumentationDto> HandleCoreAsync(
        Guid projectPublicId,
        Guid specPublicId,
        Guid versionPublicId,
        bool isPublicRequest,
        CancellationToken cancellationToken)
    {
        var projectQuery = _projectsDbContext.Projects
            .AsNoTracking()
            .Where(p => p.PublicId == projectPublicId);

        // Public requests ignore the global filters; soft-deleted rows are
        // excluded explicitly instead.
        if (isPublicRequest)
            projectQuery = projectQuery.IgnoreQueryFilters().Where(p => !p.IsDeleted);

        // Only the internal Id is projected, since the specification lookup needs nothing else
        // from the project.
        var project = await projectQuery
            .Select(p => new { p.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (project == null)
            throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");

        // Matching on ProjectId as well as PublicId means a specification belonging to another
        // project is reported as SPEC_NOT_FOUND.
        var specQuery = _dbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => s.PublicId == specPublicId && s.ProjectId == project.Id);

        if (isPublicRequest)
            specQuery = specQuery.IgnoreQueryFilters().Where(s => !s.IsDeleted);

        var spec = await specQuery
            .Select(s => new
            {
                s.Id, s.PublicId, s.Name, s.Description, s.PublicSlug,
                s.LogoUrl, s.PrimaryColor, s.AccentColor, s.FooterText, s.AccessLevel
            })
            .FirstOrDefaultAsync(cancellationToken);

        if (spec == null)
            throw new NotFoundException("Specification not found.", "SPEC_NOT_FOUND");

        // Matching on ApiSpecificationId as well as PublicId means a version from another
        // specification is reported as VERSION_NOT_FOUND.
        var versionQuery = _dbContext.SpecVersions
            .AsNoTracking()
            .Where(v => v.PublicId == versionPublicId && v.ApiSpecificationId == spec.Id);

        if (isPublicRequest)
            versionQuery = versionQuery.IgnoreQueryFilters().Where(v => !v.IsDeleted);

        var version = await versionQuery
            .Select(v => new
            {
                v.PublicId, v.VersionNumber, v.Status, v.PublishTarget,
                v.OpenApiSnapshot, v.PublishedAt
            })
            .FirstOrDefaultAsync(cancellationToken);

        if (version == null)
            throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");

        // The order of these checks decides which error a caller sees. A draft version fails here
        // before its target is examined, and a public request for an ExportOnly version gets
        // VERSION_EXPORT_ONLY (not found) rather than DOCUMENTATION_NOT_PUBLIC (forbidden).
        if (version.Status != VersionStatus.Published && version.Status != VersionStatus.Deprecated)
            throw new NotFoundException(
                "Documentation is only available for published or deprecated versions.",
                "VERSION_NOT_PUBLISHED");

        // Only hosted/both versions have viewable documentation
        if (version.PublishTarget == PublishTarget.ExportOnly)
            throw new NotFoundException("This version is export-only and does not have hosted documentation.", "VERSION_EXPORT_ONLY");

        // Public requests only resolve versions hosted on the platform.
        if (isPublicRequest && version.PublishTarget != PublishTarget.Public)
            throw new ForbiddenException(
                "This documentation is not publicly accessible.",
                "DOCUMENTATION_NOT_PUBLIC");

        // Enforce access level on public endpoint
        if (isPublicRequest && spec.AccessLevel != DocAccessLevel.Public)
            throw new ForbiddenException(
                "This documentation requires authentication.",
                "DOCUMENTATION_REQUIRES_AUTH");

        // This runs after the access checks, so a forbidden public request is rejected before a
        // missing snapshot is reported.
        if (string.IsNullOrWhiteSpace(version.OpenApiSnapshot))
            throw new ValidationException(
                "Version has no OpenAPI snapshot.",
                "VERSION_NO_SNAPSHOT");

        // Branding is built if any one of the four fields has text. For example, if only
        // FooterText is set, a DocBrandingDto is returned with the other three values exactly as
        // stored; if none are set, branding is null.
        var branding = !string.IsNullOrWhiteSpace(spec.LogoUrl) || !string.IsNullOrWhiteSpace(spec.PrimaryColor)
            || !string.IsNullOrWhiteSpace(spec.AccentColor) || !string.IsNullOrWhiteSpace(spec.FooterText)
            ? new DocBrandingDto(spec.LogoUrl, spec.PrimaryColor, spec.AccentColor, spec.FooterText)
            : null;

        // A null PublishTarget is shown as "Internal". A null PublishedAt is replaced by the
        // current UTC time, so that field can change from one call to the next.
        return new DocumentationDto(
            spec.PublicId,
            spec.Name,
            version.PublicId,
            version.VersionNumber,
            spec.Description,
            version.OpenApiSnapshot,
            version.PublishTarget?.ToString() ?? "Internal",
            version.PublishedAt ?? DateTime.UtcNow,
            spec.PublicSlug,
            branding,
            null,
            null);
    }
}
