/*
 * Updates the name, description and icon of an endpoint tag inside a mutable version of an API
 * specification, and returns the tag with a count of the version's endpoints that carry it. Handle
 * resolves the project, specification, version and tag in that order, and stops at the first one
 * it cannot find. It then checks for a name clash and, on a rename, stages the new name on the
 * version's endpoints. The tag and endpoint changes are saved together in one SaveChangesAsync
 * call. RetagEndpointsAsync takes its context as a parameter and leaves saving to its caller.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.UpdateEndpointTag;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using System.Text.Json;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class UpdateEndpointTagCommandHandler(ApiDesignDbContext dbContext, ProjectsDbContext projectsDbContext)
    : ICommandHandler<UpdateEndpointTagCommand, EndpointTagDto>
{
    private readonly ApiDesignDbContext _dbContext = dbContext;
    private readonly ProjectsDbContext _projectsDbContext = projectsDbContext;

    public async Task<EndpointTagDto> Handle(UpdateEndpointTagCommand request, CancellationToken cancellationToken)
    {
        // The specification lookup below is filtered by this project id, so a specification from
        // another project is reported as not found.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Resolve spec
        var spec = await _dbContext.ApiSpecifications
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (spec == null)
            throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        // Resolve version — must be mutable
        var version = await _dbContext.SpecVersions
            .Where(v => v.PublicId == request.VersionPublicId && v.ApiSpecificationId == spec.Id)
            .Select(v => new { v.Id, v.IsMutable })
            .FirstOrDefaultAsync(cancellationToken);

        if (version == null)
            throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");

        if (!version.IsMutable)
            throw new Qualetro.Shared.Exceptions.ConflictException(
                "Published or deprecated versions cannot be modified.",
                "VERSION_IMMUTABLE");

        // A tag matches if it belongs to this version or is spec-wide (null version id). It is
        // loaded as a tracked entity, so the Update call further down is persisted by the save.
        var tag = await _dbContext.EndpointTags
            .FirstOrDefaultAsync(t =>
                t.PublicId == request.TagPublicId
                && t.ApiSpecificationId == spec.Id
                && (t.SpecVersionId == version.Id || t.SpecVersionId == null),
                cancellationToken);

        if (tag == null)
            throw new NotFoundException("Tag not found.", "TAG_NOT_FOUND");

        // Replaces the loaded row version with the one the client sent, so the save's concurrency
        // check compares against what the client last read rather than what was just fetched.
        _dbContext.Entry(tag).Property(e => e.RowVersion).OriginalValue = request.ExpectedRowVersion;

        // Check for name conflict (the new name must not already exist on this version/spec)
        if (request.Name != null && request.Name.Trim() != tag.Name)
        {
            // Uses the same scope as the tag lookup (version or spec-wide tags) and excludes the
            // tag itself.
            var conflict = await _dbContext.EndpointTags.AnyAsync(t =>
                (t.SpecVersionId == version.Id || t.SpecVersionId == null)
                && t.ApiSpecificationId == spec.Id
                && t.Name == request.Name.Trim()
                && t.Id != tag.Id,
                cancellationToken);

            if (conflict)
                throw new Qualetro.Shared.Exceptions.ConflictException($"Tag '{request.Name}' already exists.", "TAG_EXISTS");
        }

        // A null field keeps the tag's current value. For example, with Name null and Icon "key",
        // only the icon changes and no retagging happens.
        var name = request.Name ?? tag.Name;
        var description = request.Description ?? tag.Description;
        var icon = request.Icon ?? tag.Icon;

        // A rename also renames the tag on the version's endpoints, saved with the tag.
        if (name.Trim() != tag.Name)
            await RetagEndpointsAsync(_dbContext, version.Id, tag.Name, name.Trim(), cancellationToken);
        // Must run after the retag call, because that call reads tag.Name as the old name.
        tag.Update(name, description, icon);
        tag.SetModified(request.ModifierUserId);

        await _dbContext.SaveChangesAsync(cancellationToken);

        // Runs after Update, so tag.Name here is the new name.
        int endpointCount = await CountEndpointsWithTagAsync(spec.Id, version.Id, tag.Name, cancellationToken);

        return new EndpointTagDto(
            tag.PublicId,
            tag.Name,
            tag.Description,
            tag.Order,
            tag.Icon,
            endpointCount,
            tag.CreatedAt,
            tag.ModifiedAt,
            Convert.ToBase64String(tag.RowVersion));
    }

    /// <summary>
    /// Renames the tag (matched ignoring case, as counted) on the endpoints of the version, or
    /// removes it when <paramref name="newName"/> is null; nothing is saved here.
    /// </summary>
    internal static async Task RetagEndpointsAsync(
        ApiDesignDbContext dbContext, long versionId, string oldName, string? newName, CancellationToken cancellationToken)
    {
        // Endpoints are selected by version id alone, and those with null Tags are skipped.
        foreach (var endpoint in await dbContext.Endpoints.Where(e => e.SpecVersionId == versionId && e.Tags != null).ToListAsync(cancellationToken))
        {
            var tags = EndpointDtoMapper.ParseTags(endpoint.Tags) ?? [];
            if (!tags.Contains(oldName, StringComparer.OrdinalIgnoreCase)) continue;
            // Example: tags ["auth","Users"] with oldName "Auth" become ["Login","Users"] for
            // newName "Login". With a null newName they become [null,"Users"], and OfType drops
            // the null to leave ["Users"]. An empty result is stored as null instead of "[]".
            var retagged = tags.Select(t => string.Equals(t, oldName, StringComparison.OrdinalIgnoreCase) ? newName : t).OfType<string>().ToArray();
            endpoint.Update(endpoint.Path, endpoint.Method, endpoint.Summary, endpoint.Description, endpoint.OperationId,
                retagged.Length == 0 ? null : JsonSerializer.Serialize(retagged), endpoint.IsDeprecated, endpoint.InternalNotes);
        }
    }

    private async Task<int> CountEndpointsWithTagAsync(
        long specId, long versionId, string tagName, CancellationToken cancellationToken)
    {
        var tagsList = await _dbContext.Endpoints
            .Where(e => e.ApiSpecificationId == specId
                && e.SpecVersionId == versionId
                && e.Tags != null)
            .Select(e => e.Tags!)
            .ToListAsync(cancellationToken);
        return tagsList.Count(tags =>
        {
            if (string.IsNullOrEmpty(tags)) return false;
            // Tags that are not a valid JSON string array count as not carrying the tag instead of
            // failing the request.
            try { return JsonSerializer.Deserialize<string[]>(tags)?.Contains(tagName, StringComparer.OrdinalIgnoreCase) == true; }
            catch { return false; }
        });
    }
}
