/*
 * Builds a read-only preview of rebasing an API spec branch. It resolves the project, then the
 * specification, then the branch, scoping each lookup by the id found in the step before and
 * skipping soft-deleted rows. It then asks BranchRebaseService for a plan and sorts the plan's
 * endpoint, schema and folder items into added, refresh, deleted and conflict lists for the
 * returned DTO.
 */
using System.Text.Json;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetRebasePreview;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.ApiDesign.Infrastructure.Services;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

/// <summary>
/// Implementing both interfaces lets the one Handle method serve the shared CQRS abstraction and
/// MediatR dispatch.
/// </summary>
public class GetRebasePreviewQueryHandler
    : IQueryHandler<GetRebasePreviewQuery, RebasePreviewDto>,
      IRequestHandler<GetRebasePreviewQuery, RebasePreviewDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly BranchRebaseService _rebaseService;

    public GetRebasePreviewQueryHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        BranchRebaseService rebaseService)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _rebaseService = rebaseService;
    }

    public async Task<RebasePreviewDto> Handle(GetRebasePreviewQuery query, CancellationToken ct)
    {
        // Matching on OrganizationId as well as PublicId means a project in another organization
        // yields the same NotFound as a missing one.
        var project = await _projectsDbContext.Projects
            .AsNoTracking()
            .FirstOrDefaultAsync(p => p.PublicId == query.ProjectPublicId
                && p.OrganizationId == query.OrganizationId
                && !p.IsDeleted, ct)
            ?? throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");

        var spec = await _dbContext.ApiSpecifications
            .AsNoTracking()
            .FirstOrDefaultAsync(s => s.PublicId == query.SpecPublicId && s.ProjectId == project.Id && !s.IsDeleted, ct)
            ?? throw new NotFoundException("API specification not found.", "SPEC_NOT_FOUND");

        var db = _dbContext.SpecBranches
            .AsNoTracking()
            .Include(b => b.BaseSnapshot)
            .Where(b => b.PublicId == query.BranchPublicId && !b.IsDeleted);

        // A branch links to the spec only through its SpecVersionId, so the Any subquery keeps
        // only branches whose version belongs to this spec. A matching branch under another spec
        // is reported as not found.
        var branch = await db.FirstOrDefaultAsync(b => _dbContext.SpecVersions
            .Any(v => v.Id == b.SpecVersionId && v.ApiSpecificationId == spec.Id), ct)
            ?? throw new NotFoundException("Branch not found.", "BRANCH_NOT_FOUND");

        // BaseSnapshot is loaded by the Include above, and the plan cannot be computed without it,
        // so a branch lacking one ends here.
        var baseSnapshot = branch.BaseSnapshot
            ?? throw new NotFoundException("Branch snapshot not found.", "BRANCH_SNAPSHOT_NOT_FOUND");

        var plan = await _rebaseService.ComputeRebasePlanAsync(
            branch.Id, branch.SpecVersionId, spec.Id, baseSnapshot, ct);

        // These four lists are shared by all three ClassifyItems calls, so each list mixes entity
        // types that are told apart by the entityType string.
        var mainAdded = new List<RebasePlanItemDto>();
        var refresh = new List<RebasePlanItemDto>();
        var mainDeleted = new List<RebasePlanItemDto>();
        var conflicts = new List<RebaseConflictDto>();

        // Being static, the local function cannot capture the lists above, so they are passed in
        // explicitly.
        static void ClassifyItems<T>(
            List<BranchRebaseService.RebaseItem<T>> items,
            string entityType,
            List<RebasePlanItemDto> mainAdded,
            List<RebasePlanItemDto> refresh,
            List<RebasePlanItemDto> mainDeleted,
            List<RebaseConflictDto> conflicts) where T : class
        {
            foreach (var item in items)
            {
                // A Kind value not named in a case below is left out of every list.
                switch (item.Kind)
                {
                    case RebaseActionKind.MainAdded:
                        mainAdded.Add(new RebasePlanItemDto(entityType, item.Name));
                        break;
                    case RebaseActionKind.Refresh:
                        refresh.Add(new RebasePlanItemDto(entityType, item.Name));
                        break;
                    case RebaseActionKind.MainDeleted:
                        mainDeleted.Add(new RebasePlanItemDto(entityType, item.Name));
                        break;
                    case RebaseActionKind.Conflict:
                        // The conflict kind's enum name is turned into camelCase, so a value named
                        // FooBar becomes "fooBar". The code expects conflict items to carry a
                        // ConflictKind, since .Value throws when it is null.
                        conflicts.Add(new RebaseConflictDto(
                            BranchRebaseService.ClonePublicId(item), entityType, item.Name,
                            JsonNamingPolicy.CamelCase.ConvertName(item.ConflictKind!.Value.ToString())));
                        break;
                }
            }
        }

        // Call order sets the order inside each list: endpoints first, then schemas, then folders.
        ClassifyItems(plan.Endpoints, "endpoint", mainAdded, refresh, mainDeleted, conflicts);
        ClassifyItems(plan.Schemas, "schema", mainAdded, refresh, mainDeleted, conflicts);
        ClassifyItems(plan.Folders, "folder", mainAdded, refresh, mainDeleted, conflicts);

        // BehindCount and ConflictCount are copied from the plan, not recomputed from the list
        // lengths.
        return new RebasePreviewDto(
            branch.PublicId,
            branch.Name,
            plan.BehindCount,
            plan.ConflictCount,
            mainAdded,
            refresh,
            mainDeleted,
            conflicts);
    }
}
