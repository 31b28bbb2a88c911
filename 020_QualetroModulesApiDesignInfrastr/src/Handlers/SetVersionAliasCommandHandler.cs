/*
 * Sets or clears the alias of one version of an API specification. The project is resolved from
 * its public id and organization, the specification must belong to that project, and the version
 * must belong to that specification; each missing link raises a not-found error. A non-null alias
 * is checked for uniqueness before the version is saved.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.SetVersionAlias;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

/// <summary>
/// Handles the SetVersionAlias command.
/// </summary>
public class SetVersionAliasCommandHandler : ICommandHandler<SetVersionAliasCommand>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public SetVersionAliasCommandHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    /// <inheritdoc />
    public async Task Handle(
        SetVersionAliasCommand request,
        CancellationToken cancellationToken)
    {
        // Scopes every later lookup to a project within the caller's organization, and the
        // specification query below filters on this id.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);
        // Read-only and projected to the internal Id, because the specification itself is not
        // changed here.
        var spec = await _dbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (spec is null)
        {
            throw new NotFoundException("Specification not found.", "SPEC_NOT_FOUND");
        }

        // Tracked, unlike the other queries, so the change made by SetAlias is picked up by
        // SaveChangesAsync.
        var version = await _dbContext.SpecVersions
            .Where(v => v.PublicId == request.VersionPublicId && v.ApiSpecificationId == spec.Id)
            .FirstOrDefaultAsync(cancellationToken);

        if (version is null)
        {
            throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");
        }

        // A null alias skips the uniqueness check, so clearing an alias never raises a conflict.
        if (request.Alias is not null)
        {
            // Compares the trimmed alias with other non-deleted versions of the same
            // specification. Excluding this version lets it be given its current alias again
            // without a conflict, and aliases on soft-deleted versions do not block reuse.
            var aliasTaken = await _dbContext.SpecVersions
                .AsNoTracking()
                .AnyAsync(
                    v => v.ApiSpecificationId == spec.Id
                        && v.Alias == request.Alias.Trim()
                        && v.Id != version.Id
                        && !v.IsDeleted,
                    cancellationToken);

            if (aliasTaken)
            {
                throw new ConflictException(
                    $"Alias '{request.Alias.Trim()}' is already in use by another version.",
                    "ALIAS_ALREADY_EXISTS");
            }
        }

        version.SetAlias(request.Alias);
        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
