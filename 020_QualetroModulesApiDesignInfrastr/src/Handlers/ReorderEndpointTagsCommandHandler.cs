/*
 * Reorders the tags of one editable spec version by where their public ids sit in the command's
 * list. The handler narrows each lookup step by step: first the project within the organization,
 * then the specification within that project, then the version within that specification. It fails
 * on a missing record or a version that is not mutable before any tag is loaded. Version tags and
 * spec-wide tags are loaded together, renumbered, saved in one call, and only after the save is an
 * audit entry written.
 */
using System.Text.Json;
using MediatR;
using Qualetro.Modules.ApiDesign.Application.Commands.ReorderEndpointTags;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.ApiDesign.Domain.Governance;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class ReorderEndpointTagsCommandHandler : ICommandHandler<ReorderEndpointTagsCommand>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly ICurrentUserService _currentUser;
    private readonly IAuditTrailService _auditTrail;

    public ReorderEndpointTagsCommandHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        ICurrentUserService currentUser,
        IAuditTrailService auditTrail)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _currentUser = currentUser;
        _auditTrail = auditTrail;
    }

    public async Task Handle(ReorderEndpointTagsCommand request, CancellationToken cancellationToken)
    {
        // Every later lookup is limited to this project, so a spec from another project is
        // reported as not found.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);

        var spec = await _dbContext.ApiSpecifications
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id, s.PublicId })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        var version = await _dbContext.SpecVersions
            .Where(v => v.PublicId == request.VersionPublicId && v.ApiSpecificationId == spec.Id)
            .Select(v => new { v.Id, v.IsMutable })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");

        if (!version.IsMutable)
            throw new ConflictException("Published or deprecated versions cannot be modified.", "VERSION_IMMUTABLE");

        // Tags with a null SpecVersionId belong to the whole specification, so reordering one
        // version also rewrites the stored order of those shared tags.
        var tags = await _dbContext.EndpointTags
            .Where(t => t.ApiSpecificationId == spec.Id &&
                         (t.SpecVersionId == version.Id ||
                         t.SpecVersionId == null))
            .ToListAsync(cancellationToken);

        // Order is the list index: for ids [B, A], B gets 0 and A gets 1. Ids with no matching tag
        // are skipped but still use up an index, tags not listed keep their old order, and a
        // repeated id ends with its last index.
        for (var i = 0; i < request.TagPublicIds.Count; i++)
        {
            var tagPublicId = request.TagPublicIds[i];
            var tag = tags.FirstOrDefault(t => t.PublicId == tagPublicId);
            if (tag is not null)
            {
                tag.SetOrder(i);
                tag.SetModified(request.ModifierUserId);
            }
        }

        await _dbContext.SaveChangesAsync(cancellationToken);

        // The count is the number of ids sent, matched or not; the actor name falls back to the
        // email when the name is null.
        await _auditTrail.LogAsync(
            request.OrganizationId, spec.Id, "ApiSpecification", spec.PublicId,
            "tags.reordered", request.ModifierUserId, _currentUser.Name ?? _currentUser.Email,
            null, JsonSerializer.Serialize(new { Count = request.TagPublicIds.Count }),
            cancellationToken);
    }
}
