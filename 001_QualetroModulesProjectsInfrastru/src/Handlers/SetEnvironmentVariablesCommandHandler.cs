using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Application.Commands.SetEnvironmentVariables;
using Qualetro.Modules.Projects.Application.Services;
using Qualetro.Modules.Projects.Contracts.Dtos;
using Qualetro.Modules.Projects.Domain.Entities;
using Qualetro.Modules.Projects.Domain.Enums;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Qualetro.Shared.Security;

namespace Qualetro.Modules.Projects.Infrastructure.Handlers;

/// <summary>
/// Handler for atomically replacing all environment variables for an environment.
/// Diff-upserts: updates changed values, creates new ones, removes missing ones.
/// </summary>
public class SetEnvironmentVariablesCommandHandler
    : ICommandHandler<SetEnvironmentVariablesCommand, IReadOnlyList<EnvironmentVariableDto>>
{
    private readonly ProjectsDbContext _dbContext;
    private readonly ISecretEncryptionService _encryptionService;
    private readonly IResourceAuthorizationService _authService;
    private readonly ISecretAuditService _auditService;
    private const string SecretMask = "********";

    /// <summary>
    /// Initializes a new instance of the <see cref="SetEnvironmentVariablesCommandHandler"/> class.
    /// </summary>
    /// <param name="dbContext">The database context.</param>
    /// <param name="encryptionService">The service for encrypting secret variable values.</param>
    /// <param name="authService">The resource authorization service.</param>
    /// <param name="auditService">The secret audit service.</param>
    public SetEnvironmentVariablesCommandHandler(
        ProjectsDbContext dbContext,
        ISecretEncryptionService encryptionService,
        IResourceAuthorizationService authService,
        ISecretAuditService auditService)
    {
        _dbContext = dbContext;
        _encryptionService = encryptionService;
        _authService = authService;
        _auditService = auditService;
    }

    /// <summary>
    /// Handles the request to set environment variables by performing a diff-upsert operation.
    /// </summary>
    /// <param name="request">The command containing the project and environment context, along with the variables to set.</param>
    /// <param name="cancellationToken">The token to signal cancellation.</param>
    /// <returns>The list of current environment variables after the update.</returns>
    public async Task<IReadOnlyList<EnvironmentVariableDto>> Handle(
        SetEnvironmentVariablesCommand request, CancellationToken cancellationToken)
    {
        // 1. Authorization — Editor or Owner
        await _authService.EnsureCanEditProjectAsync(request.ProjectPublicId, cancellationToken);

        // 2. Load project
        var project = await _dbContext.Projects
            .FirstOrDefaultAsync(p => p.PublicId == request.ProjectPublicId && !p.IsDeleted, cancellationToken)
            ?? throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");

        // 3. Load environment
        var environment = await _dbContext.Environments
            .Include(e => e.Variables)
            .FirstOrDefaultAsync(e =>
                e.PublicId == request.EnvironmentPublicId &&
                e.ProjectId == project.Id, cancellationToken)
            ?? throw new NotFoundException("Environment not found.", "ENVIRONMENT_NOT_FOUND");

        // 4. Load existing variables
        var existingVars = await _dbContext.EnvironmentVariables
            .Where(v => v.EnvironmentId == environment.Id)
            .ToListAsync(cancellationToken);

        // Existing keys are matched ignoring case, so "API_KEY" and "api_key" count as the same
        // variable. ToDictionary throws if two stored keys differ only by case.
        var existingByKey = existingVars.ToDictionary(v => v.Key, StringComparer.OrdinalIgnoreCase);

        // 5. Upsert
        var toAdd = new List<EnvironmentVariable>();
        var auditEntries = new List<(SecretAuditAction Action, string VariableKey)>();

        // Uses the same case-insensitive comparison as the lookup, so a request key that differs
        // only in case from a stored key keeps that variable instead of deleting it.
        var requestKeys = new HashSet<string>(
            request.Variables.Select(v => v.Key),
            StringComparer.OrdinalIgnoreCase);

        foreach (var item in request.Variables)
        {
            // When the key is absent, existingVar stays null and the item becomes a new variable.
            existingByKey.TryGetValue(item.Key, out var existingVar);

            // Determine the actual value to store
            var (valueToStore, isUnchangedMask) = ResolveValueToStore(item, existingVar);

            if (existingVar is not null)
            {
                var wasSecret = existingVar.IsSecret;
                existingVar.Update(valueToStore, item.IsSecret, item.Description);
                existingVar.SetModified(request.UserId);
                // Updated variables are collected along with new ones, so the response lists every
                // variable that survives the request.
                toAdd.Add(existingVar);

                // Track audit events
                if (item.IsSecret && !isUnchangedMask)
                {
                    // A secret with a newly supplied value is logged as an update. A secret sent
                    // back as the mask is not logged, because its ciphertext is kept unchanged.
                    auditEntries.Add((SecretAuditAction.Updated, item.Key));
                }
                else if (wasSecret && !item.IsSecret)
                {
                    // A secret turned into a plain variable has its value decrypted and stored
                    // readable, so this is logged as unsecured.
                    auditEntries.Add((SecretAuditAction.Unsecured, item.Key));
                }
            }
            else
            {
                // New variables store the already resolved value, which is ciphertext when
                // IsSecret is set.
                var newVar = EnvironmentVariable.Create(
                    environment.Id,
                    item.Key,
                    valueToStore,
                    item.IsSecret,
                    item.Description);
                newVar.SetCreated(request.UserId);
                _dbContext.EnvironmentVariables.Add(newVar);
                toAdd.Add(newVar);

                if (item.IsSecret)
                {
                    auditEntries.Add((SecretAuditAction.Created, item.Key));
                }
            }
        }

        // Remove variables not in the request
        foreach (var existing in existingVars.Where(v => !requestKeys.Contains(v.Key)).ToList())
        {
            // Deletes every stored variable whose key, compared ignoring case, is absent from the
            // request. An empty request list removes all variables of the environment.
            _dbContext.EnvironmentVariables.Remove(existing);
            if (existing.IsSecret)
            {
                auditEntries.Add((SecretAuditAction.Deleted, existing.Key));
            }
        }

        // A single save commits all updates, inserts and deletes together. Audit entries are
        // written only after it succeeds, so a failed save logs nothing.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // Log audit events after save
        foreach (var (action, varKey) in auditEntries)
        {
            await _auditService.LogAsync(
                request.UserId,
                project.OrganizationId,
                project.Id,
                action,
                varKey,
                Domain.Enums.VariableScope.Project,
                cancellationToken);
        }

        // The response is ordered by key, and secret values are always replaced by the mask rather
        // than returned as ciphertext.
        return toAdd
            .OrderBy(v => v.Key)
            .Select(v => new EnvironmentVariableDto(
                v.PublicId,
                v.Key,
                v.IsSecret ? SecretMask : v.Value,
                v.IsSecret,
                v.Description))
            .ToList();
    }

    /// <summary>
    /// Returns the value in its stored form. The flag is true only when the mask keeps an existing
    /// secret's ciphertext.
    /// </summary>
    private (string valueToStore, bool isUnchangedMask) ResolveValueToStore(
        SetVariableItem item, EnvironmentVariable? existingVar)
    {
        // If the value is the mask and the variable exists and is a secret,
        // the client is saying "no change" for this value
        if (item.Value == SecretMask && existingVar is { IsSecret: true })
        {
            // If toggling from secret to non-secret, decrypt the existing value
            if (!item.IsSecret)
            {
                // The mask on an existing secret that is switching to plain means "keep the
                // value". It must be decrypted here, or the ciphertext would be stored as the
                // readable value.
                var decrypted = _encryptionService.Decrypt(existingVar.Value);
                return (decrypted, false);
            }

            // Otherwise keep the encrypted value as-is
            return (existingVar.Value, true);
        }

        // New value or changed value
        if (!item.IsSecret)
        {
            // Plain values are stored as sent. A mask sent for a non-secret or new plain variable
            // is stored as literal text.
            return (item.Value, false);
        }

        // Any other secret value is encrypted, including a mask sent for a new variable, which
        // then becomes the actual secret.
        return (_encryptionService.Encrypt(item.Value), false);
    }
}
