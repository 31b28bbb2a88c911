/*
 * Rebases an API spec branch. The handler scopes the project to the caller's organization, the
 * spec to that project and the branch to that spec through its version. It then requires an active
 * branch on a draft version and a loaded base snapshot. Inside one retried transaction, the rebase
 * service computes a plan and applies it with the caller's per-entity resolutions. An integration
 * event follows, and a failure to publish it is only logged.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Application.Commands.RebaseBranch;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.ApiDesign.Infrastructure.Services;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class RebaseBranchCommandHandler(
    ApiDesignDbContext dbContext,
    ProjectsDbContext projectsDbContext,
    BranchRebaseService rebaseService,
    IPublisher publisher,
    ILogger<RebaseBranchCommandHandler> logger)
    : ICommandHandler<RebaseBranchCommand>
{
    /// <summary>
    /// Each lookup feeds the next, because the spec query needs project.Id and the branch query
    /// needs spec.Id. A project in another organization fails the same way as a missing one.
    /// </summary>
    public async Task Handle(RebaseBranchCommand command, CancellationToken ct)
    {
        // 1. Resolve and verify project
        var project = await projectsDbContext.Projects.AsNoTracking()
            .FirstOrDefaultAsync(p =>
                p.PublicId == command.ProjectPublicId &&
                p.OrganizationId == command.OrganizationId &&
                !p.IsDeleted, ct)
            ?? throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");

        // 2. Resolve and verify spec ownership via project
        var spec = await dbContext.ApiSpecifications.AsNoTracking()
            .FirstOrDefaultAsync(s =>
                s.PublicId == command.SpecPublicId &&
                s.ProjectId == project.Id &&
                !s.IsDeleted, ct)
            ?? throw new NotFoundException("API specification not found.", "SPEC_NOT_FOUND");

        // 3. Resolve branch with snapshot, scoped to the spec via its version
        var branch = await dbContext.SpecBranches
            .Include(b => b.BaseSnapshot)
            .FirstOrDefaultAsync(b =>
                b.PublicId == command.BranchPublicId &&
                !b.IsDeleted &&
                dbContext.SpecVersions.Any(v =>
                    v.Id == b.SpecVersionId &&
                    v.ApiSpecificationId == spec.Id), ct)
            ?? throw new NotFoundException("Branch not found.", "BRANCH_NOT_FOUND");

        // 4. Resolve target version and verify statuses
        var version = await dbContext.SpecVersions.AsNoTracking()
            .FirstOrDefaultAsync(v => v.Id == branch.SpecVersionId, ct);

        // The branch query already required a matching version, so this throws only if that
        // version is gone by the time of the second read.
        if (version is null)
            throw new NotFoundException("Branch not found.", "BRANCH_NOT_FOUND");

        if (branch.Status != BranchStatus.Active)
            throw new ConflictException("Only active branches can be rebased.", "BRANCH_NOT_ACTIVE");

        if (version.Status != VersionStatus.Draft)
            throw new ConflictException("Branches can only be rebased onto draft versions.", "VERSION_NOT_DRAFT");

        // The snapshot is required here because both the plan and the apply step take it.
        var snapshot = branch.BaseSnapshot
            ?? throw new NotFoundException("Branch snapshot not found.", "BRANCH_SNAPSHOT_NOT_FOUND");

        // 5. Build per-entity resolution lookup
        var resolutions = command.Resolutions
            .GroupBy(r => r.EntityPublicId)
            .ToDictionary(g => g.Key, g => g.First().Resolution);

        // 6. Transaction: compute plan, apply results
        await dbContext.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
        {
            // The transaction is opened inside the strategy delegate so that a retry repeats the
            // whole unit. If the delegate fails before commit, disposal ends the transaction
            // without applying it.
            await using var tx = await dbContext.Database.BeginTransactionAsync(ct);

            var plan = await rebaseService.ComputeRebasePlanAsync(branch.Id, branch.SpecVersionId, spec.Id, snapshot, ct);
            // The resolutions keep only the first entry per entity public id. For example, two
            // entries for one entity leave the first one's Resolution.
            await rebaseService.ApplyRebaseAsync(plan, resolutions, branch.Id, snapshot, command.UserId, ct);

            await tx.CommitAsync(ct);
        });

        // 7. Publish integration event
        try
        {
            // Publishing runs only after the strategy returns, so the event follows a committed
            // rebase.
            await publisher.Publish(new BranchRebasedIntegrationEvent(version.PublicId, branch.PublicId, branch.Name), ct);
        }
        catch (Exception ex)
        {
            // The exception is swallowed: the rebase stays committed and the command still
            // succeeds.
            logger.LogError(ex, "Failed to publish BranchRebasedIntegrationEvent for branch {BranchPublicId}", branch.PublicId);
        }
    }
}
