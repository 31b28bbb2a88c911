/*
 * Imports environment variables from .env or JSON text into one environment of a project, after
 * checking that the caller may edit the project. A parsed variable is treated as secret if the
 * parser flagged it or its key is in the request's secret key list, and secret values are
 * encrypted before storage. Keys that already exist, compared ignoring case, are skipped,
 * overwritten or counted as errors according to the duplicate strategy, and new keys are added.
 * All changes are saved in one call. Creations and updates of secrets are then audited, and the
 * per-outcome counts are returned.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Application.Commands.ImportVariables;
using Qualetro.Modules.Projects.Application.Services;
using Qualetro.Modules.Projects.Domain.Entities;
using Qualetro.Modules.Projects.Domain.Enums;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Qualetro.Shared.Security;

namespace Qualetro.Modules.Projects.Infrastructure.Handlers;

public class ImportVariablesCommandHandler : ICommandHandler<ImportVariablesCommand, ImportVariablesResult>
{
    private readonly ProjectsDbContext _dbContext;
    private readonly IVariableImportService _importService;
    private readonly ISecretEncryptionService _encryptionService;
    private readonly IResourceAuthorizationService _authService;
    private readonly ISecretAuditService _auditService;

    public ImportVariablesCommandHandler(
        ProjectsDbContext dbContext,
        IVariableImportService importService,
        ISecretEncryptionService encryptionService,
        IResourceAuthorizationService authService,
        ISecretAuditService auditService)
    {
        _dbContext = dbContext;
        _importService = importService;
        _encryptionService = encryptionService;
        _authService = authService;
        _auditService = auditService;
    }

    public async Task<ImportVariablesResult> Handle(ImportVariablesCommand request, CancellationToken cancellationToken)
    {
        // Authorization is checked first, before the content is validated or any project data is
        // loaded.
        await _authService.EnsureCanEditProjectAsync(request.ProjectPublicId, cancellationToken);

        if (string.IsNullOrWhiteSpace(request.Content))
            throw new ValidationException("Import content is empty.", "IMPORT_EMPTY");

        var project = await _dbContext.Projects
            .FirstOrDefaultAsync(p => p.PublicId == request.ProjectPublicId && !p.IsDeleted, cancellationToken);

        if (project is null)
            throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");

        // The environment must belong to the project just found; an environment id from another
        // project is reported as not found.
        var environment = await _dbContext.Environments
            .FirstOrDefaultAsync(e => e.PublicId == request.EnvironmentPublicId && e.ProjectId == project.Id, cancellationToken);

        if (environment is null)
            throw new NotFoundException("Environment not found.", "ENVIRONMENT_NOT_FOUND");

        // Only the Env and Json formats are accepted; any other ExportFormat value raises a
        // validation error.
        var parsed = request.Format switch
        {
            ExportFormat.Env => _importService.ParseEnv(request.Content),
            ExportFormat.Json => _importService.ParseJson(request.Content),
            _ => throw new ValidationException($"Unsupported import format: {request.Format}", "INVALID_IMPORT_FORMAT")
        };

        // Secret keys are matched ignoring case, the same comparison used for existing keys below.
        var secretKeySet = new HashSet<string>(request.SecretKeys, StringComparer.OrdinalIgnoreCase);

        var existingVars = await _dbContext.EnvironmentVariables
            .Where(v => v.EnvironmentId == environment.Id)
            .ToListAsync(cancellationToken);

        var existingByKey = existingVars.ToDictionary(v => v.Key, StringComparer.OrdinalIgnoreCase);

        var created = 0;
        var updated = 0;
        var skipped = 0;
        var errors = 0;

        var secretAuditEntries = new List<(SecretAuditAction Action, string Key)>();

        foreach (var variable in parsed)
        {
            var isSecret = variable.IsSecret || secretKeySet.Contains(variable.Key);
            // The stored value is the ciphertext for secrets and the plain text otherwise. It is
            // computed for every parsed variable, including ones that are later skipped.
            var value = isSecret ? _encryptionService.Encrypt(variable.Value) : variable.Value;

            if (existingByKey.TryGetValue(variable.Key, out var existing))
            {
                switch (request.DuplicateStrategy)
                {
                    case ImportDuplicateStrategy.Skip:
                        skipped++;
                        continue;
                    case ImportDuplicateStrategy.Overwrite:
                        // The tracked entity is changed in place and persisted by the single
                        // SaveChangesAsync below. The overwrite is audited only when the new value
                        // is secret.
                        existing.Update(value, isSecret, variable.Description);
                        existing.SetModified(request.UserId);
                        updated++;
                        if (isSecret)
                            secretAuditEntries.Add((SecretAuditAction.Updated, variable.Key));
                        break;
                    // The Error strategy counts the conflict and continues; it does not abort the
                    // import, so the other variables are still saved.
                    case ImportDuplicateStrategy.Error:
                        errors++;
                        continue;
                }
            }
            else
            {
                var newVar = EnvironmentVariable.Create(environment.Id, variable.Key, value, isSecret, variable.Description);
                newVar.SetCreated(request.UserId);
                _dbContext.EnvironmentVariables.Add(newVar);
                created++;
                if (isSecret)
                    secretAuditEntries.Add((SecretAuditAction.Created, variable.Key));
            }
        }

        // Audit entries are written only after the save succeeds, so a failed save leaves no audit
        // records for this import.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // Only secret variables are audited, as Created or Updated, with project scope (environment variables are audited under Project).
        foreach (var (auditAction, auditKey) in secretAuditEntries)
        {
            await _auditService.LogAsync(
                userId: request.UserId,
                organizationId: project.OrganizationId,
                projectId: project.Id,
                action: auditAction,
                variableKey: auditKey,
                scope: VariableScope.Project,
                cancellationToken: cancellationToken);
        }

        // For example, five parsed variables of which two keys already exist, under Skip, give
        // created 3, updated 0, skipped 2 and errors 0.
        return new ImportVariablesResult(created, updated, skipped, errors);
    }
}
