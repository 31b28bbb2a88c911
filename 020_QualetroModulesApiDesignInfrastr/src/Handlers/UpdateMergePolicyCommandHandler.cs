/*
 * Updates the merge policy of an API specification, creating one with default values the first
 * time. The project is looked up in the projects database, limited to the command's organization
 * and to projects that are not soft-deleted. Its internal Id then limits the specification lookup
 * in the API design database, and the specification Id finds the policy. Only the API design
 * context is saved.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.UpdateMergePolicy;
using Qualetro.Modules.ApiDesign.Application.Queries.GetMergePolicy;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Domain.Entities;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class UpdateMergePolicyCommandHandler : ICommandHandler<UpdateMergePolicyCommand, MergePolicyDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public UpdateMergePolicyCommandHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<MergePolicyDto> Handle(UpdateMergePolicyCommand command, CancellationToken ct)
    {
        // Read without tracking because only the project's Id is used. A project that belongs to
        // another organization or is soft-deleted gets the same not-found error as one that does
        // not exist.
        var project = await _projectsDbContext.Projects
            .AsNoTracking()
            .FirstOrDefaultAsync(p => p.PublicId == command.ProjectPublicId && p.OrganizationId == command.OrganizationId && !p.IsDeleted, ct)
            ?? throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");

        var spec = await _dbContext.ApiSpecifications
            .AsNoTracking()
            .FirstOrDefaultAsync(s => s.PublicId == command.SpecPublicId && s.ProjectId == project.Id && !s.IsDeleted, ct)
            ?? throw new NotFoundException("API specification not found.", "SPEC_NOT_FOUND");

        // Tracked, unlike the two lookups above, so the changes made by Update below are written
        // by SaveChangesAsync.
        var policy = await _dbContext.MergePolicies
            .FirstOrDefaultAsync(p => p.ApiSpecificationId == spec.Id, ct);

        // First update for this specification: the default policy is stamped as created by the
        // same user and added to the context, so the save inserts a row instead of updating one.
        if (policy == null)
        {
            policy = Qualetro.Modules.ApiDesign.Domain.Entities.MergePolicy.CreateDefault(spec.Id);
            policy.SetCreated(command.UserId);
            _dbContext.MergePolicies.Add(policy);
        }

        // Runs for a newly created policy too, so the request's values always replace the
        // defaults.
        policy.Update(
            command.MinReviewers,
            command.RequireAdminForBreaking,
            command.AutoMergeIfNoBreaking,
            command.RequireAllConflictsResolved);

        policy.SetModified(command.UserId);

        await _dbContext.SaveChangesAsync(ct);

        // Values are read back from the entity after the save rather than copied from the command.
        return new MergePolicyDto(
            policy.MinReviewers,
            policy.RequireAdminForBreaking,
            policy.AutoMergeIfNoBreaking,
            policy.RequireAllConflictsResolved,
            false);
    }
}
