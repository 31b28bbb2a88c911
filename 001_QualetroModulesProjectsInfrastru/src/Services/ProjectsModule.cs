using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Application.Services;
using Qualetro.Modules.Projects.Contracts;
using Qualetro.Modules.Projects.Contracts.Dtos;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.Abstractions;
using Qualetro.Modules.Projects.Domain.Enums;
using Qualetro.Shared.Security;

namespace Qualetro.Modules.Projects.Infrastructure.Services;

/// <summary>
/// Read-only queries over projects and environments; every query uses AsNoTracking, so returned
/// data is never tracked for saving.
/// </summary>
public class ProjectsModule : IProjectsModule
{
    private readonly ProjectsDbContext _dbContext;
    private readonly ISecretEncryptionService _encryptionService;
    private readonly IVariableResolutionService _variableResolution;

    public ProjectsModule(
        ProjectsDbContext dbContext,
        ISecretEncryptionService encryptionService,
        IVariableResolutionService variableResolution)
    {
        _dbContext = dbContext;
        _encryptionService = encryptionService;
        _variableResolution = variableResolution;
    }

    /// <summary>
    /// Soft-deleted projects are excluded from the count, matching the list and id queries below.
    /// </summary>
    public async Task<int> GetProjectCountAsync(long organizationId, CancellationToken cancellationToken = default)
    {
        return await _dbContext.Projects
            .AsNoTracking()
            .CountAsync(p => p.OrganizationId == organizationId && !p.IsDeleted, cancellationToken);
    }

    public async Task<IReadOnlyList<long>> GetProjectIdsForOrgAsync(long organizationId, CancellationToken cancellationToken = default)
    {
        return await _dbContext.Projects
            .AsNoTracking()
            .Where(p => p.OrganizationId == organizationId && !p.IsDeleted)
            .Select(p => p.Id)
            .ToListAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<ProjectSummaryDto>> GetProjectsForOrgAsync(long organizationId, CancellationToken cancellationToken = default)
    {
        return await _dbContext.Projects
            .AsNoTracking()
            .Where(p => p.OrganizationId == organizationId && !p.IsDeleted)
            .OrderBy(p => p.Name)
            .Select(p => new ProjectSummaryDto(p.PublicId, p.Name, p.Slug))
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Returns null when the project is missing, deleted or in another organisation, with no way to
    /// tell which.
    /// </summary>
    public async Task<long?> GetProjectIdByPublicIdAsync(long organizationId, Guid projectPublicId, CancellationToken cancellationToken = default)
    {
        return await _dbContext.Projects
            .AsNoTracking()
            .Where(p => p.OrganizationId == organizationId && p.PublicId == projectPublicId && !p.IsDeleted)
            .Select(p => (long?)p.Id)
            .FirstOrDefaultAsync(cancellationToken);
    }

    /// <summary>
    /// Scoped to the organisation as well as the id, so an id from another organisation yields
    /// null.
    /// </summary>
    public async Task<string?> GetProjectNameAsync(long organizationId, long projectId, CancellationToken cancellationToken = default)
    {
        return await _dbContext.Projects
            .AsNoTracking()
            .Where(p => p.OrganizationId == organizationId && p.Id == projectId && !p.IsDeleted)
            .Select(p => p.Name)
            .FirstOrDefaultAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<EnvironmentVariableDto>?> GetEnvironmentVariablesInProjectAsync(
        Guid projectPublicId,
        Guid environmentPublicId,
        bool includeSecrets = false,
        bool injectBaseUrl = false,
        CancellationToken cancellationToken = default)
    {
        // The project is matched by public id alone, with no organisation filter, unlike the other
        // project lookups here. Soft-deleted projects are treated as absent.
        var project = await _dbContext.Projects
            .AsNoTracking()
            .FirstOrDefaultAsync(p => p.PublicId == projectPublicId && !p.IsDeleted, cancellationToken);

        // Null means the project or environment was not found; an environment with no variables
        // returns an empty list instead.
        if (project is null)
        {
            return null;
        }

        var environment = await _dbContext.Environments
            .AsNoTracking()
            .FirstOrDefaultAsync(e => e.PublicId == environmentPublicId && e.ProjectId == project.Id, cancellationToken);

        if (environment is null)
        {
            return null;
        }

        var variables = await _dbContext.EnvironmentVariables
            .AsNoTracking()
            .Where(v => v.EnvironmentId == environment.Id)
            .OrderBy(v => v.Key)
            .ToListAsync(cancellationToken);

        var result = variables.Select(v =>
        {
            // A secret is decrypted only when includeSecrets is true; otherwise the fixed mask is
            // returned and the stored value never leaves this method. Non-secret values pass
            // through unchanged.
            var value = v.IsSecret
                ? includeSecrets
                    ? _encryptionService.Decrypt(v.Value)
                    : "********"
                : v.Value;

            return new EnvironmentVariableDto(v.PublicId, v.Key, value, v.IsSecret, v.Description);
        }).ToList();

        if (injectBaseUrl && !string.IsNullOrWhiteSpace(environment.BaseUrl))
        {
            // The check ignores case, so an existing "BaseUrl" or "BASEURL" variable also
            // suppresses the injected one and keeps its own value.
            if (!result.Exists(v => v.Key.Equals("baseUrl", StringComparison.OrdinalIgnoreCase)))
            {
                // Inserted at index 0 after the key-ordered list is built, so baseUrl always comes
                // first rather than in sorted position; its empty Guid marks it as having no
                // stored variable behind it.
                result.Insert(0, new EnvironmentVariableDto(
                    Guid.Empty,
                    "baseUrl",
                    environment.BaseUrl,
                    IsSecret: false,
                    Description: null));
            }
        }

        return result;
    }

    public async Task<IReadOnlyList<EnvironmentVariableDto>> GetResolvedVariablesForEnvironmentAsync(
        long environmentId,
        CancellationToken cancellationToken = default)
    {
        var env = await _dbContext.Environments
            .AsNoTracking()
            .Where(e => e.Id == environmentId)
            .Select(e => new { e.ProjectId, e.BaseUrl })
            .FirstOrDefaultAsync(cancellationToken);

        // An unknown environment gives an empty list, so callers cannot tell it apart from an
        // environment with no variables.
        if (env is null) return Array.Empty<EnvironmentVariableDto>();

        // Secrets are always requested in resolved form here, so the returned values are not
        // masked.
        var resolved = await _variableResolution.ResolveAsync(
            env.ProjectId, environmentId, null, includeSecrets: true, cancellationToken);

        var result = resolved.Variables
            .Select(v => new EnvironmentVariableDto(v.SourceId ?? Guid.Empty, v.Key, v.Value, v.IsSecret, null))
            .ToList();

        // Inject baseUrl at the front unless a variable with that key already exists
        if (!string.IsNullOrWhiteSpace(env.BaseUrl) && !result.Exists(v => v.Key.Equals("baseUrl", StringComparison.OrdinalIgnoreCase)))
        {
            result.Insert(0, new EnvironmentVariableDto(Guid.Empty, "baseUrl", env.BaseUrl, IsSecret: false, Description: null));
        }

        return result;
    }

    /// <summary>
    /// Environments are not soft-delete filtered here, and the project's own deleted state is not
    /// checked.
    /// </summary>
    public async Task<IReadOnlyList<EnvironmentRoleDto>> GetEnvironmentsForProjectAsync(
        long projectId,
        CancellationToken cancellationToken = default)
    {
        return await _dbContext.Environments
            .AsNoTracking()
            .Where(e => e.ProjectId == projectId)
            .OrderBy(e => e.Name)
            .Select(e => new EnvironmentRoleDto(e.Id, e.PublicId, e.Name, e.Type, e.BaseUrl, e.FreezesVersion, e.IsDocsSource, e.IsMockSource, e.IsReadOnly))
            .ToListAsync(cancellationToken);
    }

    public async Task<EnvironmentRoleDto?> GetEnvironmentInProjectAsync(
        long projectId,
        Guid environmentPublicId,
        CancellationToken cancellationToken = default)
    {
        return await _dbContext.Environments
            .AsNoTracking()
            .Where(e => e.PublicId == environmentPublicId && e.ProjectId == projectId)
            .Select(e => new EnvironmentRoleDto(e.Id, e.PublicId, e.Name, e.Type, e.BaseUrl, e.FreezesVersion, e.IsDocsSource, e.IsMockSource, e.IsReadOnly))
            .FirstOrDefaultAsync(cancellationToken);
    }
}
