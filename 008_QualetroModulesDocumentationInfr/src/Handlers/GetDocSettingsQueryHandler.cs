/*
 * Answers a documentation-settings query by first resolving the project from its public id. It
 * then loads one non-deleted documentation within that project and maps its settings into a
 * DocSettingsResult. Approvers are stored as a JSON array of numeric user ids, which
 * ResolveApproversAsync turns into approver DTOs through the identity module. An absent, deleted
 * or other-project documentation raises NotFoundException.
 */
using System.Text.Json;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Documentation.Application.Queries.GetDocSettings;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

public class GetDocSettingsQueryHandler : IQueryHandler<GetDocSettingsQuery, DocSettingsResult>
{
    private readonly DocumentationDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IIdentityModule _identityModule;

    public GetDocSettingsQueryHandler(DocumentationDbContext dbContext, ProjectsDbContext projectsDbContext, IIdentityModule identityModule)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _identityModule = identityModule;
    }

    public async Task<DocSettingsResult> Handle(GetDocSettingsQuery request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);

        // Matching on both public id and project id keeps a documentation from another project
        // from being returned, and the projection reads only the settings columns.
        var doc = await _dbContext.Documentations
            .Where(d => d.PublicId == request.DocumentationPublicId && d.ProjectId == projectId && !d.IsDeleted)
            .Select(d => new
            {
                d.VersioningScheme,
                d.RequireApproval,
                d.ApproverUserIds,
                d.DefaultCodeLanguages,
                d.SchemaDisplayNames,
                d.SchemaDisplayNamePrefix,
                d.RowVersion
            })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Documentation not found.", "DOCUMENTATION_NOT_FOUND");

        var approvers = await ResolveApproversAsync(doc.ApproverUserIds, cancellationToken);

        // The row version travels as Base64 text, e.g. bytes 00 01 become "AAE=".
        return new DocSettingsResult(
            doc.VersioningScheme,
            doc.RequireApproval,
            approvers,
            doc.DefaultCodeLanguages,
            Convert.ToBase64String(doc.RowVersion),
            doc.SchemaDisplayNames,
            doc.SchemaDisplayNamePrefix);
    }

    /// <summary>
    /// Null, blank, malformed or empty JSON each yield an empty list instead of an error, so bad
    /// stored data does not block reading the settings.
    /// </summary>
    private async Task<IReadOnlyList<DocSettingsApproverDto>> ResolveApproversAsync(string? approverUserIdsJson, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(approverUserIdsJson))
        {
            return Array.Empty<DocSettingsApproverDto>();
        }

        long[] userIds;
        try
        {
            // A JSON literal null deserializes to null, hence the fallback to an empty array.
            userIds = JsonSerializer.Deserialize<long[]>(approverUserIdsJson) ?? Array.Empty<long>();
        }
        catch (JsonException)
        {
            return Array.Empty<DocSettingsApproverDto>();
        }

        if (userIds.Length == 0)
        {
            return Array.Empty<DocSettingsApproverDto>();
        }

        var users = await _identityModule.GetUsersByIdsAsync(userIds, cancellationToken);
        var usersById = users.ToDictionary(u => u.Id);

        // Iterating userIds rather than users keeps the stored order and drops ids with no
        // matching user, e.g. stored [7,3] with only user 3 found yields just user 3.
        return userIds.Where(usersById.ContainsKey)
            .Select(id => usersById[id])
            .Select(u => new DocSettingsApproverDto(u.PublicId, u.Name, u.Email, u.AvatarUrl))
            .ToList();
    }
}
