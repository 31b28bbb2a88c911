/*
 * Updates a documentation site's settings and returns its refreshed summary. Handle maps the
 * project public id to its internal id, then loads the undeleted documentation within that
 * project. Approver public ids are turned into internal user ids for the organization and stored
 * as JSON. The caller's expected row version is applied before saving, and the result is projected
 * into a DocumentationDto.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Documentation.Application.Commands.UpdateDocSettings;
using Qualetro.Modules.Documentation.Application.Queries.GetDocumentations;
using Qualetro.Modules.Documentation.Domain.Entities;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using System.Text.Json;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

public class UpdateDocSettingsCommandHandler : ICommandHandler<UpdateDocSettingsCommand, DocumentationDto>
{
    private readonly DocumentationDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IIdentityModule _identityModule;

    public UpdateDocSettingsCommandHandler(
        DocumentationDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IIdentityModule identityModule)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _identityModule = identityModule;
    }

    /// <summary>
    /// Throws NotFoundException when no undeleted documentation with the given public id belongs to
    /// the resolved project, so an id from another project is treated as missing.
    /// </summary>
    public async Task<DocumentationDto> Handle(UpdateDocSettingsCommand request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);

        var documentation = await _dbContext.Documentations
            .FirstOrDefaultAsync(d =>
                d.PublicId == request.DocumentationPublicId &&
                d.ProjectId == projectId &&
                !d.IsDeleted, cancellationToken);

        if (documentation is null)
        {
            throw new NotFoundException("Documentation not found.", "DOCUMENTATION_NOT_FOUND");
        }

        // Approvers are resolved before any entity change, so an unknown approver aborts the
        // request before anything is modified.
        var approverIdsJson = await ResolveApproverIdsAsync(request, cancellationToken);

        documentation.UpdateSettings(
            request.VersioningScheme,
            request.RequireApproval,
            approverIdsJson,
            request.DefaultCodeLanguages,
            request.SchemaDisplayNames,
            request.SchemaDisplayNamePrefix);
        documentation.SetModified(request.ModifiedByUserId);

        // Setting the original value to the caller's RowVersion makes the save compare against the
        // version the caller last read, not the one just loaded; without an expected version the
        // loaded value is used.
        if (request.ExpectedRowVersion is not null)
        {
            _dbContext.Entry(documentation).Property(d => d.RowVersion).OriginalValue = request.ExpectedRowVersion;
        }

        await _dbContext.SaveChangesAsync(cancellationToken);

        // The list argument is always empty here, and the row version goes out as base64 text.
        return new DocumentationDto(
            documentation.PublicId,
            documentation.CustomDomain,
            documentation.CustomDomainVerified,
            new BrandingDto(
                documentation.LogoUrl,
                documentation.PrimaryColor,
                documentation.AccentColor,
                documentation.FaviconUrl,
                documentation.FooterText),
            documentation.VersioningScheme,
            documentation.RequireApproval,
            documentation.PortalEnabled,
            [],
            Convert.ToBase64String(documentation.RowVersion));
    }

    /// <summary>
    /// Returns null for a null or empty approver list; otherwise a JSON array of internal user ids.
    /// </summary>
    private async Task<string?> ResolveApproverIdsAsync(
        UpdateDocSettingsCommand request,
        CancellationToken cancellationToken)
    {
        if (request.ApproverUserPublicIds is not { Count: > 0 })
        {
            return null;
        }

        var resolvedIds = new List<long>();
        // Duplicates are dropped first, so [a, b, a] resolving to 7 and 9 serializes as "[7,9]"
        // with one lookup per distinct id.
        foreach (var publicId in request.ApproverUserPublicIds.Distinct())
        {
            // A null from the identity module means the user is not in the request's organization;
            // the first such id throws, and no partial list is returned.
            var userId = await _identityModule.GetUserIdByPublicIdAsync(publicId, request.OrganizationId, cancellationToken)
                ?? throw new NotFoundException(
                    $"User '{publicId}' is not a member of this organization.",
                    "APPROVER_NOT_FOUND");
            resolvedIds.Add(userId);
        }

        return JsonSerializer.Serialize(resolvedIds);
    }
}
