/*
 * Replaces the versioning strategy of an API specification and reports whether the specification
 * already has published versions. The project is resolved first from its public id and
 * organization. The specification is then loaded tracked, so the strategy change is persisted by
 * SaveChangesAsync. The published-version check runs after the save and does not affect it.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.SetVersioningStrategy;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Domain.ValueObjects;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

/// <summary>
/// Handles the SetVersioningStrategy command.
/// </summary>
public class SetVersioningStrategyCommandHandler : ICommandHandler<SetVersioningStrategyCommand, SetVersioningStrategyResultDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public SetVersioningStrategyCommandHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    /// <inheritdoc />
    public async Task<SetVersioningStrategyResultDto> Handle(SetVersioningStrategyCommand request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);
        // Tracked so that the change from SetVersioningStrategy is saved. A specification in
        // another project yields not-found.
        var spec = await _dbContext.ApiSpecifications
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .FirstOrDefaultAsync(cancellationToken);

        if (spec is null)
        {
            throw new NotFoundException("Specification not found.", "SPEC_NOT_FOUND");
        }

        // The result DTO is built from this object's properties, so it reflects the strategy as
        // constructed and not the raw request values.
        var strategy = new VersioningStrategy(
            request.StrategyType,
            request.ParameterName,
            request.UrlPattern,
            request.DefaultBehavior,
            request.StrictMode);

        spec.SetVersioningStrategy(strategy);
        await _dbContext.SaveChangesAsync(cancellationToken);

        // Looks only at non-deleted versions in Published status. The flag is returned to the
        // caller alongside the strategy and does not block the change, which is already saved at
        // this point.
        var hasPublished = await _dbContext.SpecVersions
            .AsNoTracking()
            .AnyAsync(v => v.ApiSpecificationId == spec.Id && v.Status == VersionStatus.Published && !v.IsDeleted, cancellationToken);

        return new SetVersioningStrategyResultDto(
            new VersioningStrategyDto(
                strategy.StrategyType,
                strategy.ParameterName,
                strategy.UrlPattern,
                strategy.DefaultBehavior,
                strategy.StrictMode),
            hasPublished);
    }
}
