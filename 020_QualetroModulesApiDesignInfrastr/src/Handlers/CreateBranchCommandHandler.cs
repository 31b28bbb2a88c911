/*
 * Creates a named branch from a draft spec version and copies the version's entities into it. The
 * handler first requires the organization's billing plan to include the branching feature. It then
 * looks up the project, the spec and the version, each scoped to its parent and to rows not marked
 * deleted, so an id belonging to another organization or spec is reported as not found. After the
 * draft and name checks, the branch is saved and the cloning service fills it, and the creator's
 * public id is resolved through the identity module for the returned DTO.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.CreateBranch;
using Qualetro.Modules.ApiDesign.Application.Services;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.ApiDesign.Infrastructure.Services;
using Qualetro.Modules.Billing.Contracts;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class CreateBranchCommandHandler : ICommandHandler<CreateBranchCommand, BranchDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly IIdentityModule _identityModule;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IBranchEntityCloningService _cloningService;
    private readonly IBillingModule _billing;

    public CreateBranchCommandHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IBranchEntityCloningService cloningService,
        IBillingModule billing,
        IIdentityModule identityModule)
    {
        _dbContext = dbContext;
        _identityModule = identityModule;
        _projectsDbContext = projectsDbContext;
        _cloningService = cloningService;
        _billing = billing;
    }

    public async Task<BranchDto> Handle(CreateBranchCommand command, CancellationToken ct)
    {
        await _billing.CheckFeatureAsync(command.OrganizationId, "branching", ct);
        var project = await _projectsDbContext.Projects
            .AsNoTracking()
            .FirstOrDefaultAsync(
                p => p.PublicId == command.ProjectPublicId && p.OrganizationId == command.OrganizationId && !p.IsDeleted,
                ct) ?? throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");

        var spec = await _dbContext.ApiSpecifications
            .AsNoTracking()
            .FirstOrDefaultAsync(
                s => s.PublicId == command.SpecPublicId && s.ProjectId == project.Id && !s.IsDeleted,
                ct) ?? throw new NotFoundException("API specification not found.", "SPEC_NOT_FOUND");

        // Unlike the project and spec, the version is loaded with tracking, and the entity itself
        // is passed to SpecBranch.Create.
        var version = await _dbContext.SpecVersions.FirstOrDefaultAsync(
            v => v.PublicId == command.VersionPublicId && v.ApiSpecificationId == spec.Id && !v.IsDeleted, ct)
            ?? throw new NotFoundException("Spec version not found.", "VERSION_NOT_FOUND");

        // Only Draft versions can be branched; any other status is a conflict.
        if (version.Status != VersionStatus.Draft)
        {
            throw new ConflictException("Branches can only be created from draft versions.", "VERSION_NOT_DRAFT");
        }

        // The name is trimmed for the comparison, so " main " clashes with an existing "main" on
        // the same version, while deleted branches do not block reuse of a name.
        var nameExists = await _dbContext.SpecBranches.AnyAsync(
            b => b.SpecVersionId == version.Id && b.Name == command.Name.Trim() && !b.IsDeleted, ct);

        if (nameExists)
        {
            throw new ConflictException(
                "A branch named '" + command.Name + "' already exists for this version.",
                "BRANCH_NAME_DUPLICATE");
        }

        var branch = SpecBranch.Create(command.Name, version, command.Description);
        branch.SetCreated(command.CreatorUserId);
        _dbContext.SpecBranches.Add(branch);
        // Saving before cloning gives the branch its stored Id, which CloneEntitiesToBranchAsync
        // receives along with the source version's Id.
        await _dbContext.SaveChangesAsync(ct);

        await _cloningService.CloneEntitiesToBranchAsync(version.Id, branch.Id, ct);

        // CreatedBy is an internal user id; this single lookup maps it to the public id placed in
        // the DTO.
        var usersById = await UserPublicIdLookup.ResolveUsersAsync(
            _identityModule,
            [branch.CreatedBy],
            ct);

        return new BranchDto(
            branch.PublicId,
            branch.Name,
            branch.Description,
            branch.Status.ToString().ToLowerInvariant(),
            branch.CreatedAt,
            UserPublicIdLookup.PublicIdOrNull(usersById, branch.CreatedBy));
    }
}
