/*
 * Updates an organization variable's value, secret flag and description, passing secret values
 * through the encryption service and masking them in the result. ResolveValueToStore picks the
 * stored value from the incoming value and the old and new secret flags. Handle applies it and
 * saves, then writes a secret audit entry only after the save completes. The mask string also
 * serves as a client's signal to keep the current secret.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Application.Commands.UpdateOrgVariable;
using Qualetro.Modules.Projects.Application.Services;
using Qualetro.Modules.Projects.Contracts.Dtos;
using Qualetro.Modules.Projects.Domain.Entities;
using Qualetro.Modules.Projects.Domain.Enums;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Services;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Qualetro.Shared.Security;

namespace Qualetro.Modules.Projects.Infrastructure.Handlers;

public class UpdateOrgVariableCommandHandler : ICommandHandler<UpdateOrgVariableCommand, OrgVariableDto>
{
    private readonly ProjectsDbContext _dbContext;
    private readonly ISecretEncryptionService _encryptionService;
    private readonly ISecretAuditService _auditService;
    /// <summary>
    /// The same string is returned in place of secret values and recognised on input as
    /// "unchanged".
    /// </summary>
    private const string SecretMask = "********";

    public UpdateOrgVariableCommandHandler(
        ProjectsDbContext dbContext,
        ISecretEncryptionService encryptionService,
        ISecretAuditService auditService)
    {
        _dbContext = dbContext;
        _encryptionService = encryptionService;
        _auditService = auditService;
    }

    public async Task<OrgVariableDto> Handle(UpdateOrgVariableCommand request, CancellationToken cancellationToken)
    {
        // Filtering on OrganizationId makes a variable id from another organization come back as
        // not found.
        var variable = await _dbContext.OrgVariables.FirstOrDefaultAsync(
            v => v.PublicId == request.VariablePublicId && v.OrganizationId == request.OrganizationId, cancellationToken);

        if (variable == null)
        {
            throw new NotFoundException("Organization variable not found.", "ORG_VARIABLE_NOT_FOUND");
        }

        var (valueToStore, keptStoredSecret) = ResolveValueToStore(request, variable);

        // Captured before Update overwrites IsSecret, because it is needed to detect a
        // secret-to-plain change.
        var wasSecret = variable.IsSecret;
        variable.Update(valueToStore, request.IsSecret, request.Description);
        variable.SetModified(request.UserId);

        await _dbContext.SaveChangesAsync(cancellationToken);

        // A secret with a new value logs Updated, a secret kept via the mask logs nothing, and a
        // former secret turned plain logs Unsecured.
        if (request.IsSecret)
        {
            if (!keptStoredSecret)
            {
                await _auditService.LogAsync(
                    request.UserId, request.OrganizationId, null,
                    SecretAuditAction.Updated, variable.Key, VariableScope.Organization, cancellationToken);
            }
        }
        else if (wasSecret)
        {
            await _auditService.LogAsync(
                request.UserId, request.OrganizationId, null,
                SecretAuditAction.Unsecured, variable.Key, VariableScope.Organization, cancellationToken);
        }

        // The value is masked whenever the variable is secret, so ciphertext is not returned
        // either.
        return new OrgVariableDto(
            variable.PublicId, variable.Key,
            variable.IsSecret ? SecretMask : variable.Value,
            variable.IsSecret, variable.Description);
    }

    private (string ValueToStore, bool KeptStoredSecret) ResolveValueToStore(
        UpdateOrgVariableCommand request, OrgVariable variable)
    {
        // The mask is treated as a sentinel only when the variable is already secret; on a plain
        // variable, "********" is handled like any other value.
        if (request.Value == SecretMask && variable.IsSecret)
        {
            if (!request.IsSecret)
            {
                // A secret being made plain while the mask is sent stores the decrypted former
                // secret.
                return (_encryptionService.Decrypt(variable.Value), false);
            }

            // The stored ciphertext is reused without re-encrypting, and returning true suppresses
            // the Updated audit entry.
            return (variable.Value, true);
        }

        if (!request.IsSecret)
        {
            return (request.Value, false);
        }

        // For example, a plain variable made secret with value "abc" stores Encrypt("abc") and
        // logs Updated.
        return (_encryptionService.Encrypt(request.Value), false);
    }
}
