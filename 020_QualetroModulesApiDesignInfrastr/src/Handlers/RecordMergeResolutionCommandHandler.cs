/*
 * Records how a user resolved a merge conflict on an API specification as an audit-trail entry,
 * without changing any stored entity. It finds the project, then the specification's internal id
 * within that project. It maps the resolution type to an action string and serializes the conflict
 * details to JSON. Everything is then handed to the audit service in a single call.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.RecordMergeResolution;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Governance;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using System.Text.Json;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class RecordMergeResolutionCommandHandler : ICommandHandler<RecordMergeResolutionCommand>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IAuditTrailService _auditTrail;
    private readonly ICurrentUserService _currentUser;

    public RecordMergeResolutionCommandHandler(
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

    public async Task Handle(RecordMergeResolutionCommand request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Only non-deleted specifications inside the resolved project count, and projecting to Id
        // makes FirstOrDefaultAsync yield 0 rather than null when nothing matches, which the check
        // below relies on.
        var specId = await _dbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId && !s.IsDeleted)
            .Select(s => s.Id)
            .FirstOrDefaultAsync(cancellationToken);

        if (specId == 0)
            throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        // Any resolution value other than the three named cases is recorded with the generic
        // "merge_resolved" action rather than failing.
        var action = request.ResolutionType switch
        {
            ConflictResolutionAction.KeepMine => "merge_kept_mine",
            ConflictResolutionAction.UseServer => "merge_used_server",
            ConflictResolutionAction.ApplyMerge => "merge_applied",
            _ => "merge_resolved"
        };

        var specFieldsJson = JsonSerializer.Serialize(request.ConflictingFields);
        // The resolution is stored by its enum name, for example "KeepMine", together with the
        // per-field choices and the auto-merged fields, as one JSON object passed in the old-value
        // position.
        var oldValueJson = JsonSerializer.Serialize(new
        {
            resolution = request.ResolutionType.ToString(),
            fieldChoices = request.FieldChoices,
            autoMergedFields = request.AutoMergedFields
        });

        // The actor's display name falls back to the email when there is no name, and there is no
        // further fallback, so both may be null here.
        await _auditTrail.LogAsync(
            request.OrganizationId,
            specId,
            request.EntityType,
            request.EntityPublicId,
            action,
            request.ActorUserId,
            _currentUser.Name ?? _currentUser.Email,
            specFieldsJson,
            oldValueJson,
            cancellationToken);
    }
}
