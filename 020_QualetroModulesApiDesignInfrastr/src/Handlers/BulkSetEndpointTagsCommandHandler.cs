/*
 * Replaces the tag lists of chosen endpoints in a spec version, which the mutability helper
 * returns, inside a project the caller's organization must own. The handler resolves the project,
 * then the specification, then the version, and loads the requested endpoints. It rewrites each
 * endpoint's Tags and records which stored values actually changed, then stamps the version as
 * modified and saves. Only after the save succeeds does it write one audit entry per changed
 * endpoint, with the reason "tag-divergence".
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.BulkSetEndpointTags;
using Qualetro.Modules.ApiDesign.Domain;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Governance;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using System.Text.Json;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class BulkSetEndpointTagsCommandHandler : ICommandHandler<BulkSetEndpointTagsCommand>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IPublisher _publisher;
    private readonly IAuditTrailService _auditTrail;
    private readonly ICurrentUserService _currentUser;

    public BulkSetEndpointTagsCommandHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IPublisher publisher,
        IAuditTrailService auditTrail,
        ICurrentUserService currentUser)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _publisher = publisher;
        _auditTrail = auditTrail;
        _currentUser = currentUser;
    }

    public async Task Handle(BulkSetEndpointTagsCommand request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId,
            request.OrganizationId,
            cancellationToken);

        // Only the internal Id is projected, since later steps need nothing else; a missing,
        // deleted or other-project specification ends the command before anything is changed.
        var spec = await _dbContext.ApiSpecifications
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId && !s.IsDeleted)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new Exception("API specification not found.");

        var version = await SpecVersionMustBeMutableHelper.GetMutableSpecVersionAsync(
            _dbContext, _projectsDbContext, spec.Id, request.OrganizationId, cancellationToken);

        var requestedIds = request.Items.Select(i => i.EndpointPublicId).ToArray();
        // ToDictionary throws if the same endpoint public ID appears twice in Items, so duplicate
        // entries fail the whole command before any endpoint is loaded.
        var tagsByEndpoint = request.Items.ToDictionary(i => i.EndpointPublicId, i => i.Tags);

        // IDs that match no live endpoint in this version are skipped without error; every loaded
        // endpoint came from requestedIds, so the dictionary lookup below always finds its entry.
        var endpoints = await _dbContext.Endpoints
            .Where(e => e.SpecVersionId == version.Id && !e.IsDeleted && requestedIds.Contains(e.PublicId))
            .ToListAsync(cancellationToken);

        var divergences = new List<(Guid EndpointPublicId, string? OldTags, string? NewTags)>();

        foreach (var endpoint in endpoints)
        {
            var tags = tagsByEndpoint[endpoint.PublicId];

            var oldTags = endpoint.Tags;

            // Tags are stored as a JSON array of trimmed, non-blank names; an empty array stores
            // null. For example, [" a ", "", "b"] is stored as ["a","b"].
            var trimmed = tags.Select(t => t.Trim()).Where(t => t.Length > 0).ToArray();
            var tagsToStore = tags.Length == 0 ? null : JsonSerializer.Serialize(trimmed);
            // Update receives every other field unchanged, so only Tags can differ afterwards.
            endpoint.Update(endpoint.Path, endpoint.Method, endpoint.Summary, endpoint.Description,
                endpoint.OperationId, tagsToStore, endpoint.IsDeprecated, endpoint.InternalNotes);

            // The comparison is on stored strings: old ["a","b"] against new ["b","a"] counts as a
            // change, while resending the same tags in the same order does not.
            if (oldTags != tagsToStore)
                divergences.Add((endpoint.PublicId, oldTags, tagsToStore));
        }

        // The version is stamped even when no endpoint changed or none was found.
        version.SetModified(request.ModifierUserId);

        await _dbContext.SaveChangesAsync(cancellationToken);

        var actorName = _currentUser.Name ?? _currentUser.Email;
        foreach (var d in divergences)
        {
            await _auditTrail.LogAsync(
                organizationId: request.OrganizationId,
                apiSpecificationId: spec.Id,
                entityType: "Endpoint",
                entityPublicId: d.EndpointPublicId,
                action: "updated",
                actorUserId: request.ModifierUserId,
                actorUserName: actorName,
                changedFields: JsonSerializer.Serialize(new[] { "tags" }),
                details: JsonSerializer.Serialize(new
                {
                    Reason = "tag-divergence",
                    Before = new { Tags = d.OldTags },
                    After = new { Tags = d.NewTags },
                }),
                cancellationToken: cancellationToken);
        }
    }
}
