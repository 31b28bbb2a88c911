/*
 * Builds the effective variable set for one project environment by layering organization,
 * environment and, when a user is given, that user's personal variables. Keys match without regard
 * to letter case. A later layer replaces an earlier entry with the same key. Secret values are
 * masked unless the caller asks for secrets, in which case they are decrypted. An unknown project
 * returns an empty set rather than an error.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Application.Services;
using Qualetro.Modules.Projects.Contracts.Dtos;
using Qualetro.Modules.Projects.Domain.Enums;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.Security;

namespace Qualetro.Modules.Projects.Infrastructure.Services;

public class VariableResolutionService : IVariableResolutionService
{
    private readonly ProjectsDbContext _dbContext;
    private readonly ISecretEncryptionService _encryptionService;

    public VariableResolutionService(
        ProjectsDbContext dbContext,
        ISecretEncryptionService encryptionService)
    {
        _dbContext = dbContext;
        _encryptionService = encryptionService;
    }

    public async Task<ResolvedVariableSetDto> ResolveAsync(long projectId, long environmentId, long? userId, bool includeSecrets = false, CancellationToken ct = default)
    {
        // 0. Get Organization ID for the project
        var project = await _dbContext.Projects
            .AsNoTracking()
            .Where(p => p.Id == projectId)
            .Select(p => new { p.OrganizationId })
            .FirstOrDefaultAsync(ct);

        if (project == null)
        {
            // Callers cannot tell a missing project apart from a project with no variables.
            return new ResolvedVariableSetDto(System.Array.Empty<ResolvedVariableDto>());
        }

        // 1. Fetch Org Variables
        var orgVars = await _dbContext.OrgVariables
            .AsNoTracking()
            .Where(v => v.OrganizationId == project.OrganizationId)
            .ToListAsync(ct);

        // 2. Fetch Env Variables
        var envVars = await _dbContext.EnvironmentVariables
            .AsNoTracking()
            .Where(v => v.EnvironmentId == environmentId)
            .ToListAsync(ct);

        // 3. Fetch Personal Variables (if userId is provided)
        var personalVars = new List<Domain.Entities.PersonalVariable>();
        // Without a user id, the personal list stays empty and only the organization and
        // environment layers apply.
        if (userId.HasValue)
        {
            personalVars = await _dbContext.PersonalVariables
                .AsNoTracking()
                .Where(v => v.EnvironmentId == environmentId && v.UserId == userId.Value)
                .ToListAsync(ct);
        }

        // 4. Resolve variables with precedence (Personal > Environment > Organization)
        // Use a dictionary with case-insensitive comparison for keys
        var resolved = new Dictionary<string, ResolvedVariableDto>(System.StringComparer.OrdinalIgnoreCase);

        // Plain values pass through unchanged. Secrets get a fixed mask unless includeSecrets is
        // true, so Decrypt is called only for secrets the caller asked to see.
        string GetValue(bool isSecret, string value)
        {
            if (!isSecret) return value;
            if (!includeSecrets) return "********"; // Return masked value if not authorized to see secrets
            return _encryptionService.Decrypt(value);
        }

        // Loop order sets precedence: each indexer assignment overwrites any entry with an equal
        // key. For example, org "API_URL" followed by env "api_url" leaves one entry whose Key is
        // "api_url" and whose scope is "project".
        foreach (var v in orgVars)
        {
            resolved[v.Key] = new ResolvedVariableDto(v.Key, GetValue(v.IsSecret, v.Value), v.IsSecret, VariableScope.Organization.ToString().ToLowerInvariant(), v.PublicId);
        }

        foreach (var v in envVars)
        {
            // Environment variables are labelled with the Project scope name, which yields
            // "project" after lowercasing.
            resolved[v.Key] = new ResolvedVariableDto(v.Key, GetValue(v.IsSecret, v.Value), v.IsSecret, VariableScope.Project.ToString().ToLowerInvariant(), v.PublicId);
        }

        foreach (var v in personalVars)
        {
            resolved[v.Key] = new ResolvedVariableDto(v.Key, GetValue(v.IsSecret, v.Value), v.IsSecret, VariableScope.Personal.ToString().ToLowerInvariant(), v.PublicId);
        }

        // OrderBy uses the default string comparer, which is culture-sensitive, not the ordinal
        // ignore-case comparer used for the keys.
        return new ResolvedVariableSetDto(resolved.Values.OrderBy(v => v.Key).ToList());
    }
}
