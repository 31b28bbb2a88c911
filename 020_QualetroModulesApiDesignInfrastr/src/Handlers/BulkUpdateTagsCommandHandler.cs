/*
 * Adds and removes tags across many endpoints of one mutable spec version in a single request,
 * inside a project the caller's organization must own. After resolving the project, specification
 * and version, it merges each endpoint's stored tags with the add and remove lists and notes which
 * endpoints' stored values changed. It then bumps the version's modified stamp directly in the
 * database and saves the endpoint changes. Only after the save are audit entries with the reason
 * "bulk" written, one per changed endpoint.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.BulkUpdateTags;
using Qualetro.Modules.ApiDesign.Domain;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Governance;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.Abstractions;
using Qualetro.Shared.CQRS;
using System.Text.Json;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class BulkUpdateTagsCommandHandler : ICommandHandler<BulkUpdateTagsCommand>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IAuditTrailService _auditTrail;
    private readonly ICurrentUserService _currentUser;

    public BulkUpdateTagsCommandHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IAuditTrailService auditTrail,
        ICurrentUserService currentUser)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _auditTrail = auditTrail;
        _currentUser = currentUser;
    }

    public async Task Handle(BulkUpdateTagsCommand request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId,
            request.OrganizationId,
            cancellationToken);

        var spec = await _dbContext.ApiSpecifications
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId && !s.IsDeleted)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new Exception("API specification not found.");

        var version = await SpecVersionMustBeMutableHelper.GetMutableSpecVersionAsync(
            _dbContext, _projectsDbContext, spec.Id, request.OrganizationId, cancellationToken);

        // Requested IDs that do not belong to this version are skipped without error.
        var endpoints = await _dbContext.Endpoints
            .Where(e => request.EndpointPublicIds.Contains(e.PublicId) && e.SpecVersionId == version.Id)
            .ToListAsync(cancellationToken);

        // Every loaded endpoint matches version.Id, so this list holds either that one ID or
        // nothing. It is empty only when no endpoint was found, and then no version stamp is
        // written.
        var versionIds = endpoints.Where(e => e.SpecVersionId.HasValue).Select(e => e.SpecVersionId!.Value).Distinct().ToList();

        var divergences = new List<(Guid EndpointPublicId, string? OldTags, string? NewTags)>();

        foreach (var endpoint in endpoints)
        {
            var oldTags = endpoint.Tags;
            // Tags are stored as a JSON array. Added tags are appended when not already present,
            // then removed tags are taken out; an empty result stores null. A list the caller left
            // out (null) changes nothing.
            var tags = (EndpointDtoMapper.ParseTags(oldTags) ?? []).ToList();
            // Added tags are trimmed and blanks dropped; Contains is case-sensitive, so "Users"
            // and "users" both stay.
            foreach (var tag in (request.TagsToAdd ?? []).Select(t => t.Trim()).Where(t => t.Length > 0))
            {
                if (!tags.Contains(tag)) tags.Add(tag);
            }
            // Removal runs after addition, so a tag in both lists ends up absent, and removal
            // names must match exactly because they are not trimmed. For stored ["a"], with add ["
            // b ", "a"] and remove ["a"], the result is ["b"].
            tags.RemoveAll(t => request.TagsToRemove?.Contains(t) == true);
            var newTags = tags.Count == 0 ? null : JsonSerializer.Serialize(tags);
            endpoint.Update(endpoint.Path, endpoint.Method, endpoint.Summary, endpoint.Description,
                endpoint.OperationId, newTags, endpoint.IsDeprecated, endpoint.InternalNotes);
            // The comparison works on the stored strings, so a reordering counts as a change.
            if (oldTags != endpoint.Tags)
                divergences.Add((endpoint.PublicId, oldTags, endpoint.Tags));
        }

        if (versionIds.Count > 0)
        {
            // ExecuteUpdateAsync writes to the database straight away, outside the change tracker,
            // so this stamp is persisted even if the SaveChangesAsync call below then fails.
            await _dbContext.SpecVersions
                .Where(v => versionIds.Contains(v.Id))
                .ExecuteUpdateAsync(updates => updates
                    .SetProperty(v => v.ModifiedAt, _ => DateTime.UtcNow)
                    .SetProperty(v => v.ModifiedBy, _ => (long?)request.ModifierUserId), cancellationToken);
        }

        // Persists the tag changes tracked on the loaded endpoints.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // The audit actor falls back to the e-mail when the current user has no name.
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
                    Reason = "bulk",
                    Before = new { Tags = d.OldTags },
                    After = new { Tags = d.NewTags },
                }),
                cancellationToken: cancellationToken);
        }
    }
}
