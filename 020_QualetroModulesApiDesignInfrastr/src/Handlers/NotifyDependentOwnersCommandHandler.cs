/*
 * Tells the owners of dependent projects about breaking changes in a published API specification,
 * then publishes a lifecycle event. It first resolves the source project in the Projects database
 * and the specification in the ApiDesign database. It then asks the service catalog which specs
 * depend on it, maps those specs to their projects in one batch, and loads those projects'
 * creators. Each creator gets a notification through MediatR's ISender, and the event goes out
 * through IPublisher. A missing project or spec throws before anything is sent, while failed
 * notifications and a failed event are only logged.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Application.Commands.NotifyDependentOwners;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Notifications.Application.Commands.CreateNotification;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.ServiceCatalog.Contracts;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

/// <summary>
/// Reads from two separate DbContexts, so the source spec and the dependent projects are matched by
/// numeric ids across modules rather than by navigation properties.
/// </summary>
public sealed class NotifyDependentOwnersCommandHandler : ICommandHandler<NotifyDependentOwnersCommand>
{
    private readonly ApiDesignDbContext _apiDesignDb;
    private readonly ProjectsDbContext _projectsDb;
    private readonly IServiceCatalogModule _serviceCatalog;
    private readonly ISender _sender;
    private readonly IPublisher _publisher;
    private readonly ICurrentUserService _currentUser;
    private readonly ILogger<NotifyDependentOwnersCommandHandler> _logger;

    public NotifyDependentOwnersCommandHandler(
        ApiDesignDbContext apiDesignDb,
        ProjectsDbContext projectsDb,
        IServiceCatalogModule serviceCatalog,
        ISender sender,
        IPublisher publisher,
        ICurrentUserService currentUser,
        ILogger<NotifyDependentOwnersCommandHandler> logger)
    {
        _apiDesignDb = apiDesignDb;
        _projectsDb = projectsDb;
        _serviceCatalog = serviceCatalog;
        _sender = sender;
        _publisher = publisher;
        _currentUser = currentUser;
        _logger = logger;
    }

    public async Task Handle(NotifyDependentOwnersCommand request, CancellationToken cancellationToken)
    {
        // Soft-deleted projects count as missing, and the resulting NotFoundException stops the
        // handler before any lookup of dependents.
        var project = await _projectsDb.Projects
            .Where(p => p.PublicId == request.ProjectPublicId && !p.IsDeleted)
            .Select(p => new { p.Id, p.Name, p.OrganizationId })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");

        // The spec must also belong to the resolved project, so a valid spec id paired with
        // another project's id is reported as not found.
        var spec = await _apiDesignDb.ApiSpecifications
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == project.Id && !s.IsDeleted)
            .Select(s => new { s.Id, s.Name })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Specification not found.", "SPEC_NOT_FOUND");

        // Find specs that depend on this spec
        var dependents = await _serviceCatalog.GetSpecDependentsAsync(spec.Id, cancellationToken);
        // With no dependents the handler returns here, so neither notifications nor the lifecycle
        // event are produced.
        if (dependents.Count == 0)
            return;

        // Gets the distinct set of dependent specs
        var dependentSpecPublicIds = dependents
            .Select(d => d.SourceSpecPublicId)
            .Distinct()
            .ToList();

        // Resolve the projects of the dependent specs in one batch
        var dependentProjectsList = await _apiDesignDb.ApiSpecifications
            .Where(s => dependentSpecPublicIds.Contains(s.PublicId) && !s.IsDeleted)
            .Select(s => s.ProjectId)
            .Distinct()
            .ToListAsync(cancellationToken);

        // This id list goes into Contains below, which EF Core turns into an IN filter; deleted
        // dependent specs have already dropped out and add no project.
        var dependentProjectIds = dependentProjectsList;

        // Fetch the projects in one batch
        var projects = await _projectsDb.Projects
            .Where(p => dependentProjectIds.Contains(p.Id) && !p.IsDeleted)
            .Select(p => new { p.PublicId, p.Name, p.CreatedBy })
            .ToListAsync(cancellationToken);

        // Notify owners of dependent projects, skip the acting user
        var notificationTitle = $"Breaking changes in {spec.Name} v{request.VersionNumber} may affect your project";
        // The message names the source project, not the recipient's project, so every recipient
        // gets identical title and text.
        var notificationMessage = $"{project.Name} has published breaking changes that may impact dependent services. Review the changelog and update your integrations accordingly.";

        // Project ids were de-duplicated, so a project with several dependent specs gets one
        // notification, but a user who created several dependent projects gets one per project.
        foreach (var dependentProject in projects)
        {
            // Projects without a recorded creator are skipped, and so is the acting user's own
            // project.
            if (dependentProject.CreatedBy is null || dependentProject.CreatedBy == request.ActorUserId)
                continue;

            // Each send has its own try, so one failing recipient does not stop the remaining
            // notifications.
            try
            {
                await _sender.Send(
                    new CreateNotificationCommand(
                        UserId: dependentProject.CreatedBy.Value,
                        OrganizationId: request.OrganizationId,
                        Type: "dependency.breaking_change",
                        Title: notificationTitle,
                        Message: notificationMessage,
                        ActionUrl: $"/projects/{request.ProjectPublicId}/specs/{request.SpecPublicId}",
                        RelatedProjectId: project.Id,
                        RelatedProjectName: project.Name),
                    cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(
                    ex,
                    "Failed to send notification to user {UserId} for project {ProjectName}",
                    dependentProject.CreatedBy,
                    dependentProject.Name);
            }
        }

        // Emit a lifecycle event
        try
        {
            // Falls back from name to email to the literal "Unknown" when the current user has
            // neither.
            var actorName = _currentUser.Name ?? _currentUser.Email ?? "Unknown";
            // Runs after the loop whatever happened to the notifications; affectedDependentCount
            // is the raw count of dependency records, so two records from the same source spec
            // count as 2.
            await _publisher.Publish(
                Modules.ApiDesign.Domain.Events.ApiDesignLifecycleEvent.DependencyBreakingChange(
                    request.OrganizationId,
                    project.Id,
                    request.ActorUserId,
                    actorName,
                    request.SpecPublicId,
                    spec.Name,
                    request.VersionPublicId,
                    request.VersionNumber,
                    breakingChangeCount: 0,
                    affectedDependentCount: dependents.Count,
                    overallImpactSeverity: "unknown"),
                cancellationToken);
        }
        catch (Exception ex)
        {
            // The exception is swallowed, so the command still completes normally for the caller.
            _logger.LogError(ex, "Failed to publish DependencyBreakingChange lifecycle event");
        }
    }
}
