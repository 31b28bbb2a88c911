using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Infrastructure.Data;

namespace Qualetro.Modules.Projects.Infrastructure.Services;

/// <summary>
/// Keeps the docs-source and mock-source roles exclusive within a project: granting a role to one
/// environment clears it from its siblings. Changes are tracked only; the caller's SaveChanges
/// writes them together with its own.
/// </summary>
public static class EnvironmentRoleAssignment
{
    public static async Task ClearExclusiveRolesFromSiblingsAsync(
        ProjectsDbContext dbContext,
        long projectId,
        long excludeEnvironmentId,
        bool isDocsSource,
        bool isMockSource,
        long userId,
        CancellationToken cancellationToken = default)
    {
        if (!isDocsSource && !isMockSource)
            return;

        var siblings = await dbContext.Environments
            .Where(e => e.ProjectId == projectId
                        && e.Id != excludeEnvironmentId
                        && ((isDocsSource && e.IsDocsSource) || (isMockSource && e.IsMockSource)))
            .ToListAsync(cancellationToken);

        foreach (var sibling in siblings)
        {
            sibling.SetRoles(
                sibling.FreezesVersion,
                isDocsSource ? false : sibling.IsDocsSource,
                isMockSource ? false : sibling.IsMockSource);
            sibling.SetModified(userId);
        }
    }
}
