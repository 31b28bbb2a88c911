/*
 * Updates one of the calling user's personal variables in a project, keeping secret values
 * encrypted and masked. Handle checks project access, reads only the project's id and
 * organization, and then finds the variable by its public id, its owner and an environment of that
 * project. ResolveValueToStore decides what to persist, and the entity is then updated and saved.
 * A secret audit entry is written only after the save succeeds, and a secret value is never
 * returned, only the mask.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Application.Commands.UpdatePersonalVariable;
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

public class UpdatePersonalVariableCommandHandler : ICommandHandler<UpdatePersonalVariableCommand, PersonalVariableDto>
{
    /// <summary>
    /// Placeholder returned in place of secret values; when a client sends it back unchanged, the
    /// existing secret is kept.
    /// </summary>
    private const string SecretMask = "********";
    private readonly ProjectsDbContext _dbContext;
    private readonly ISecretEncryptionService _encryptionService;
    private readonly IResourceAuthorizationService _authService;
    private readonly ISecretAuditService _auditService;

    public UpdatePersonalVariableCommandHandler(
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

    public async Task<PersonalVariableDto> Handle(UpdatePersonalVariableCommand request, CancellationToken cancellationToken)
    {
        await _authService.EnsureCanAccessProjectAsync(request.ProjectPublicId, cancellationToken);

        var project = await _dbContext.Projects
            .AsNoTracking()
            .Where(p => p.PublicId == request.ProjectPublicId && !p.IsDeleted)
            .Select(p => new { p.Id, p.OrganizationId })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");

        // Filtering on UserId means another user's variable with the same public id produces not
        // found rather than being edited.
        var variable = await _dbContext.PersonalVariables
            .FirstOrDefaultAsync(v => v.PublicId == request.VariablePublicId
                                   && v.UserId == request.UserId
                                   && _dbContext.Environments.Any(env => env.Id == v.EnvironmentId && env.ProjectId == project.Id),
                cancellationToken)
            ?? throw new NotFoundException("Personal variable not found.", "PERSONAL_VARIABLE_NOT_FOUND");

        var (valueToStore, wasSecretChanged) = ResolveValueToStore(request, variable);

        // Captured before Update, which overwrites IsSecret; the Unsecured audit below depends on
        // the old flag.
        var wasSecret = variable.IsSecret;
        variable.Update(valueToStore, request.IsSecret, request.Description);
        variable.SetModified(request.UserId);
        await _dbContext.SaveChangesAsync(cancellationToken);

        if (request.IsSecret)
        {
            // The second flag is true only when the mask was resubmitted and the existing
            // ciphertext kept, so no Updated entry is logged when the secret value itself did not
            // change.
            if (!wasSecretChanged)
            {
                await _auditService.LogAsync(
                    request.UserId,
                    project.OrganizationId,
                    project.Id,
                    SecretAuditAction.Updated,
                    variable.Key,
                    VariableScope.Personal,
                    cancellationToken);
            }
        }
        else if (wasSecret)
        {
            // Reached when a secret becomes a plain variable; for example, the mask sent with
            // IsSecret false stores the decrypted old value.
            await _auditService.LogAsync(
                request.UserId,
                project.OrganizationId,
                project.Id,
                SecretAuditAction.Unsecured,
                variable.Key,
                VariableScope.Personal,
                cancellationToken);
        }

        return new PersonalVariableDto(
            variable.PublicId,
            variable.Key,
            variable.IsSecret ? SecretMask : variable.Value,
            variable.IsSecret,
            variable.Description);
    }

    /// <summary>
    /// Returns the value to persist, plus a flag that is true only when the stored ciphertext is
    /// kept untouched.
    /// </summary>
    private (string ValueToStore, bool WasSecretChanged) ResolveValueToStore(UpdatePersonalVariableCommand request, PersonalVariable variable)
    {
        if (request.Value == SecretMask && variable.IsSecret)
        {
            if (!request.IsSecret)
            {
                // Unsecuring with the mask keeps the old value by decrypting it, so the plain text
                // is what gets stored.
                return (_encryptionService.Decrypt(variable.Value), false);
            }

            return (variable.Value, true);
        }

        // Any other value is treated as new: it is encrypted when the variable is to be secret and
        // stored as sent otherwise.
        var valueToStore = request.IsSecret ? _encryptionService.Encrypt(request.Value) : request.Value;
        return (valueToStore, false);
    }
}
