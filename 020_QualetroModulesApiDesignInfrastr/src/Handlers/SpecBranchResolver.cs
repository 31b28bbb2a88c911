using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

/// <summary>
/// Shared resolver used by spec-scoped handlers to resolve an optional branch public-ID query parameter
/// into a verified internal branch ID.
/// </summary>
internal static class SpecBranchResolver
{
    /// <summary>
    /// Resolves an optional branch public-ID to an internal branch ID, verifying it belongs to the spec.
    /// Returns null when <paramref name="branchPublicId"/> is null (caller falls back to versionId).
    /// Throws <see cref="NotFoundException"/> when branchPublicId is set but the branch is not found or
    /// does not belong to the specified spec.
    /// </summary>
    public static async Task<long?> ResolveBranchIdAsync(
        ApiDesignDbContext dbContext,
        Guid? branchPublicId,
        long? versionId,
        long specId,
        CancellationToken cancellationToken)
    {
        // A missing branch ID is not an error; the null result lets the caller keep using the
        // version it already resolved.
        if (!branchPublicId.HasValue) return null;

        var branch = await dbContext.SpecBranches
            .AsNoTracking()
            .Where(b => b.PublicId == branchPublicId.Value && !b.IsDeleted)
            .Select(b => new { b.Id, b.SpecVersionId })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Branch not found.", "BRANCH_NOT_FOUND");

        // With a known version, a direct ID match is enough; otherwise one extra query checks that
        // the branch's version belongs to the spec.
        var belongsToSpec = versionId.HasValue
            ? branch.SpecVersionId == versionId.Value
            : await dbContext.SpecVersions.AnyAsync(
                v => v.Id == branch.SpecVersionId && v.ApiSpecificationId == specId,
                cancellationToken);

        // A branch from another spec gets the same error as a missing one, so callers cannot tell
        // the two cases apart.
        if (!belongsToSpec)
            throw new NotFoundException("Branch not found.", "BRANCH_NOT_FOUND");

        return branch.Id;
    }
}
