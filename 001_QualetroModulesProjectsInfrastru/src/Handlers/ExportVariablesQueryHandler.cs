/*
 * Exports an environment's variables as downloadable text. It checks project access, loads the
 * non-deleted project and the environment, and resolves the variables through the resolution
 * service. When the request asks for secrets, it swaps each secret's resolved value for the
 * decrypted stored value that LoadDecryptedSecretValueAsync looks up by scope. It then renders the
 * list as .env or JSON, writes one audit entry per exported secret, and returns the content with a
 * file name and content type.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Application.Queries.ExportVariables;
using Qualetro.Modules.Projects.Application.Services;
using Qualetro.Modules.Projects.Domain.Entities;
using Qualetro.Modules.Projects.Domain.Enums;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Qualetro.Shared.Security;

namespace Qualetro.Modules.Projects.Infrastructure.Handlers;

public class ExportVariablesQueryHandler : IQueryHandler<ExportVariablesQuery, ExportVariablesResult>
{
    private readonly ProjectsDbContext _dbContext;
    private readonly IVariableResolutionService _resolutionService;
    private readonly IVariableExportService _exportService;
    private readonly ISecretEncryptionService _encryptionService;
    private readonly ISecretAuditService _auditService;
    private readonly IResourceAuthorizationService _authService;

    public ExportVariablesQueryHandler(
        ProjectsDbContext dbContext,
        IVariableResolutionService resolutionService,
        IVariableExportService exportService,
        ISecretEncryptionService encryptionService,
        ISecretAuditService auditService,
        IResourceAuthorizationService authService)
    {
        _dbContext = dbContext;
        _resolutionService = resolutionService;
        _exportService = exportService;
        _encryptionService = encryptionService;
        _auditService = auditService;
        _authService = authService;
    }

    public async Task<ExportVariablesResult> Handle(ExportVariablesQuery request, CancellationToken cancellationToken)
    {
        // Authorization runs before any lookup, so a caller without access gets the authorization
        // failure even when the project does not exist.
        await _authService.EnsureCanAccessProjectAsync(request.ProjectPublicId, cancellationToken);

        // Soft-deleted projects are filtered out here and reported as not found, the same as
        // missing ones.
        var project = await _dbContext.Projects
            .AsNoTracking()
            .FirstOrDefaultAsync(p => p.PublicId == request.ProjectPublicId && !p.IsDeleted, cancellationToken);

        if (project is null)
        {
            throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");
        }

        // Matching on ProjectId as well as PublicId means an environment id from another project
        // also yields ENVIRONMENT_NOT_FOUND.
        var environment = await _dbContext.Environments
            .AsNoTracking()
            .FirstOrDefaultAsync(e => e.PublicId == request.EnvironmentPublicId && e.ProjectId == project.Id, cancellationToken);

        if (environment is null)
        {
            throw new NotFoundException("Environment not found.", "ENVIRONMENT_NOT_FOUND");
        }

        // Resolve all variables
        var resolved = await _resolutionService.ResolveAsync(
            project.Id,
            environment.Id,
            request.UserId,
            false,
            cancellationToken);

        // When including secrets, load raw values from DB and decrypt them
        var exportVariables = new List<ExportVariable>();
        // Collects the keys of secrets whose stored values were loaded, so the audit entries can
        // be written once rendering has succeeded.
        var secretKeysExported = new List<string>();

        foreach (var v in resolved.Variables)
        {
            string rawValue;

            // Secrets are exported with the resolved value unless IncludeSecrets is set;
            // non-secret variables always use the resolved value.
            if (v.IsSecret && request.IncludeSecrets)
            {
                // Load the raw encrypted value from DB and decrypt for export
                rawValue = await LoadDecryptedSecretValueAsync(
                    v.Key, v.Scope, project.Id, environment.Id, request.UserId, cancellationToken);
                // The key is recorded even when the lookup fell back to the masked placeholder.
                secretKeysExported.Add(v.Key);
            }
            else
            {
                // Otherwise use the value returned by the resolution service
                rawValue = v.Value;
            }

            // The fourth constructor argument is always null here.
            exportVariables.Add(new ExportVariable(v.Key, rawValue, v.IsSecret, null));
        }

        // Export in requested format
        string content = request.Format switch
        {
            ExportFormat.Env => _exportService.ExportAsEnv(exportVariables, request.IncludeSecrets),
            ExportFormat.Json => _exportService.ExportAsJson(exportVariables, request.IncludeSecrets),
            _ => throw new ValidationException($"Unsupported export format: {request.Format}", "INVALID_EXPORT_FORMAT")
        };

        // Audit each exported secret
        foreach (var key in secretKeysExported)
        {
            // Auditing runs after the format switch, so an unsupported format throws
            // ValidationException before any entry is written.
            await _auditService.LogAsync(request.UserId, project.OrganizationId, project.Id, SecretAuditAction.Exported, key, VariableScope.Project, cancellationToken);
        }

        // File name
        var fileName = request.Format switch
        {
            ExportFormat.Env => environment.Name.ToLowerInvariant().Replace(' ', '-') + ".env",
            ExportFormat.Json => environment.Name.ToLowerInvariant().Replace(' ', '-') + "-variables.json",
            _ => $"variables.txt"
        };

        // Content type
        var contentType = request.Format switch
        {
            ExportFormat.Env => "text/plain",
            ExportFormat.Json => "application/json",
            _ => "text/plain"
        };

        // The file name lowercases the environment name and replaces spaces with hyphens. For
        // example, "Staging EU" gives "staging-eu.env" or "staging-eu-variables.json". The
        // fallback arms of both switches are never reached, because unsupported formats have
        // already thrown.
        return new ExportVariablesResult(content, fileName, contentType);
    }

    /// <summary>
    /// Loads the raw encrypted value for a secret variable by scope and decrypts it.
    /// </summary>
    private async Task<string> LoadDecryptedSecretValueAsync(
        string key,
        string scope,
        long projectId,
        long environmentId,
        long userId,
        CancellationToken ct)
    {
        // Scope is compared case-insensitively, so "Personal" and "personal" take the same branch.
        // A missing record yields the fixed mask string instead of throwing.
        if (scope.Equals("personal", StringComparison.OrdinalIgnoreCase))
        {
            // Personal values are also keyed by the requesting user, so only that user's own
            // record is read for this environment.
            var record = await _dbContext.PersonalVariables
                .AsNoTracking()
                .FirstOrDefaultAsync(v => v.EnvironmentId == environmentId && v.UserId == userId && v.Key == key, ct);
            return record is not null ? _encryptionService.Decrypt(record.Value) : "********";
        }

        if (scope.Equals("project", StringComparison.OrdinalIgnoreCase))
        {
            // Project-scope values are matched by environment and key. The environment was already
            // checked to belong to the project.
            var record = await _dbContext.EnvironmentVariables
                .AsNoTracking()
                .FirstOrDefaultAsync(v => v.EnvironmentId == environmentId && v.Key == key, ct);
            return record is not null ? _encryptionService.Decrypt(record.Value) : "********";
        }

        if (scope.Equals("organization", StringComparison.OrdinalIgnoreCase))
        {
            // FirstAsync throws if no project has this id. The caller passes an id it has just
            // loaded.
            var project = await _dbContext.Projects
                .AsNoTracking()
                .Where(p => p.Id == projectId)
                .Select(p => new { p.OrganizationId })
                .FirstAsync(ct);
            // Organization values are matched only by organization and key, so the environment
            // plays no part in this lookup.
            var record = await _dbContext.OrgVariables
                .AsNoTracking()
                .FirstOrDefaultAsync(v => v.OrganizationId == project.OrganizationId && v.Key == key, ct);
            return record is not null ? _encryptionService.Decrypt(record.Value) : "********";
        }

        // A scope outside the three handled ones falls through to the mask string.
        return "********";
    }
}
