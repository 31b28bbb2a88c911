using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetMergePolicy;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

/// <summary>
/// <para>
/// Returns the <see cref="MergePolicyDto"/> for a given API specification.
/// </para>
/// <para>
/// Scope guard: verifies the project belongs to the requesting organization before
/// touching the specification, so handlers own their own tenant scope.
/// </para>
/// <para>
/// Default behavior when no <see cref="Domain.Entities.MergePolicy"/> row exists for the spec:
/// <c>MinReviewers = 1</c>.
/// Also returns <c>IsDefaultPolicy = true</c> so the UI can surface a "no custom policy" indicator.
/// </para>
/// </summary>
public class GetMergePolicyQueryHandler(
    ApiDesignDbContext dbContext,
    ProjectsDbContext projectsDbContext)
    : IQueryHandler<GetMergePolicyQuery, MergePolicyDto>
{
    /// <summary>
    /// Throws NotFoundException for a missing or soft-deleted project, including one owned by
    /// another organization, so callers can't tell a foreign project from an absent one. The spec
    /// is matched only by the resolved project's Id, so a spec id from another project also fails.
    /// </summary>
    public async Task<MergePolicyDto> Handle(
        GetMergePolicyQuery query,
        CancellationToken ct)
    {
        // Step 1 — resolve the project and verify it belongs to the org (tenant guard).
        var project = await projectsDbContext.Projects
            .AsNoTracking()
            .FirstOrDefaultAsync(p =>
                p.PublicId == query.ProjectPublicId &&
                p.OrganizationId == query.OrganizationId &&
                !p.IsDeleted,
                ct)
            ?? throw new NotFoundException(
                "Project not found.",
                "PROJECT_NOT_FOUND");

        // Step 2 — resolve the spec within the now-verified project.
        var spec = await dbContext.ApiSpecifications
            .AsNoTracking()
            .FirstOrDefaultAsync(s =>
                s.PublicId == query.SpecPublicId &&
                s.ProjectId == project.Id &&
                !s.IsDeleted,
                ct)
            ?? throw new NotFoundException(
                "API specification not found.",
                "SPEC_NOT_FOUND");

        // Step 3 — fetch the MergePolicy. If none exists, return the default.
        var policy = await dbContext.MergePolicies
            .AsNoTracking()
            .FirstOrDefaultAsync(p => p.ApiSpecificationId == spec.Id, ct);

        // No stored row is not an error: the spec was already verified to exist, so a missing
        // policy falls back to the default instead of throwing.
        if (policy == null)
        {
            // Default is one reviewer, admin sign-off for breaking changes, no auto-merge and all
            // conflicts resolved; IsDefault = true tells the UI no custom row exists.
            return new MergePolicyDto(
                MinReviewers: 1,
                RequireAdminForBreaking: true,
                AutoMergeIfNoBreaking: false,
                RequireAllConflictsResolved: true,
                IsDefault: true);
        }

        // Stored values are copied as they are, with IsDefault always false, even when they
        // match the default.
        return new MergePolicyDto(
            MinReviewers: policy.MinReviewers,
            RequireAdminForBreaking: policy.RequireAdminForBreaking,
            AutoMergeIfNoBreaking: policy.AutoMergeIfNoBreaking,
            RequireAllConflictsResolved: policy.RequireAllConflictsResolved,
            IsDefault: false);
    }
}
