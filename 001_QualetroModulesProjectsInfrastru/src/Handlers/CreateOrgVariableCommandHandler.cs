/*
 * Creates an organization-wide variable, encrypting its value first when it is flagged secret.
 * Handle rejects a key already used in the organization, stores the entity, and writes a secret
 * audit entry for secret variables only after the save succeeds. The returned DTO masks secret
 * values and echoes plain ones.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Application.Commands.CreateOrgVariable;
using Qualetro.Modules.Projects.Application.Services;
using Qualetro.Modules.Projects.Contracts.Dtos;
using Qualetro.Modules.Projects.Domain.Entities;
using Qualetro.Modules.Projects.Domain.Enums;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Qualetro.Shared.Security;

namespace Qualetro.Modules.Projects.Infrastructure.Handlers;

public class CreateOrgVariableCommandHandler : ICommandHandler<CreateOrgVariableCommand, OrgVariableDto>
{
    private readonly ProjectsDbContext _dbContext;
    private readonly ISecretEncryptionService _encryptionService;
    private readonly ISecretAuditService _auditService;

    public CreateOrgVariableCommandHandler(
        ProjectsDbContext dbContext,
        ISecretEncryptionService encryptionService,
        ISecretAuditService auditService)
    {
        _dbContext = dbContext;
        _encryptionService = encryptionService;
        _auditService = auditService;
    }

    public async Task<OrgVariableDto> Handle(CreateOrgVariableCommand request, CancellationToken cancellationToken)
    {
        // Check if key already exists in this organization
        var keyExists = await _dbContext.OrgVariables
            .AnyAsync(v => v.OrganizationId == request.OrganizationId && v.Key == request.Key, cancellationToken);

        // Keys are unique per organization only; the same key in another organization passes this
        // check.
        if (keyExists)
        {
            throw new ConflictException($"A variable with key '{request.Key}' already exists in this organization.", "ORG_VARIABLE_DUPLICATE_KEY");
        }

        // Only secrets are encrypted; a non-secret value is stored exactly as given.
        var encryptedValue = request.IsSecret ? _encryptionService.Encrypt(request.Value) : request.Value;

        var variable = OrgVariable.Create(
            request.OrganizationId,
            request.Key,
            encryptedValue,
            request.IsSecret,
            request.Description);

        variable.SetCreated(request.UserId);

        _dbContext.OrgVariables.Add(variable);
        await _dbContext.SaveChangesAsync(cancellationToken);

        // Auditing follows the save, so a failed save leaves no audit entry; the null project id
        // marks organization scope.
        if (request.IsSecret)
        {
            await _auditService.LogAsync(request.UserId, request.OrganizationId, null, SecretAuditAction.Created, request.Key, VariableScope.Organization, cancellationToken);
        }

        // For a secret, the DTO carries the fixed mask rather than the stored ciphertext; for a
        // plain variable it returns the stored value, which is the request value unchanged.
        return new OrgVariableDto(
            variable.PublicId,
            variable.Key,
            variable.IsSecret ? "********" : variable.Value,
            variable.IsSecret,
            variable.Description);
    }
}
