/*
 * Issues a new API key for an organization. It resolves the organization by public id, skipping
 * soft-deleted ones, and builds a random secret with a fixed prefix. Only a hash of the secret and
 * a short display prefix go to the entity. The key row and its optional scopes are written in one
 * transaction inside the execution strategy, and the creation is then audited. The raw key is
 * returned once to the caller.
 */
using System.Security.Cryptography;
using System.Text;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Shared.Abstractions;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Qualetro.Shared.Security;
using Qualetro.Modules.Identity.Application.Commands.CreateApiKey;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Modules.Identity.Domain.Entities;
using Qualetro.Modules.Identity.Infrastructure.Data;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers;

public class CreateApiKeyCommandHandler : ICommandHandler<CreateApiKeyCommand, ApiKeyCreatedDto>
{
    private readonly IdentityDbContext _dbContext;
    private readonly IProjectIdResolver _projectIdResolver;
    private readonly ISecurityAuditService _auditService;

    private const string KeyPrefix = "rb_live_";

    public CreateApiKeyCommandHandler(IdentityDbContext dbContext, IProjectIdResolver projectIdResolver, ISecurityAuditService auditService)
    {
        _dbContext = dbContext;
        _projectIdResolver = projectIdResolver;
        _auditService = auditService;
    }

    public async Task<ApiKeyCreatedDto> Handle(CreateApiKeyCommand request, CancellationToken cancellationToken)
    {
        // Resolve org
        var organization = await _dbContext.Organizations
            .FirstOrDefaultAsync(o => o.PublicId == request.OrganizationPublicId && !o.IsDeleted, cancellationToken);

        // A soft-deleted organization is treated the same as a missing one.
        if (organization is null)
            throw new NotFoundException("Organization not found.", "ORGANIZATION_NOT_FOUND");

        // Generate raw key: rb_live_<32 random chars>
        var randomPart = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .Replace("+", "")
            .Replace("/", "")
            .Replace("=", "")
            [..32];

        // The full key is 8 prefix characters plus 32 random ones, 40 characters in all. The 32
        // random bytes encode to 43 Base64 characters plus one '=', and '+', '/' and '=' are
        // stripped before the first 32 are taken.
        var fullKey = KeyPrefix + randomPart;

        // Display prefix: first 12 chars (e.g. rb_live_AbCd · "rb_live_" is 8 chars)
        // so the user recognises their key later without us persisting the raw secret.
        var keyPrefixDisplay = fullKey[..12];

        // SHA256 hash for storage
        var keyHash = ComputeSha256Hash(fullKey);

        // Create entity
        var apiKey = ApiKey.Create(
            name: request.Name,
            keyHash: keyHash,
            keyPrefix: keyPrefixDisplay,
            organizationId: organization.Id,
            userId: request.UserId,
            expiresAt: request.ExpiresAt);

        // The creator's user id is recorded on the entity before it is tracked, so it is saved
        // with the first insert.
        apiKey.SetCreated(request.UserId);

        // Persist the key and its scopes in one transaction, run through
        // the execution strategy so a retry replays the whole unit.
        await _dbContext.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
        {
            // Disposing the transaction without committing rolls it back. A scope whose project is
            // not found therefore leaves no key row behind.
            await using var tx = await _dbContext.Database.BeginTransactionAsync(cancellationToken);

            // The key is saved before its scopes are added. The second SaveChangesAsync then
            // writes the scopes added through AddScope.
            _dbContext.ApiKeys.Add(apiKey);
            await _dbContext.SaveChangesAsync(cancellationToken);

            // Add scopes
            if (request.Scopes is { Count: > 0 })
            {
                foreach (var scopeInput in request.Scopes)
                {
                    long? projectId = null;
                    // Scopes without a project public id are saved with a null project. The
                    // resolver is given the organization id, so a project belonging to another
                    // organization resolves to null and is rejected.
                    if (scopeInput.ProjectPublicId.HasValue)
                    {
                        projectId = await _projectIdResolver.ResolveProjectIdAsync(scopeInput.ProjectPublicId.Value, organization.Id, cancellationToken);
                        if (!projectId.HasValue)
                            throw new NotFoundException($"Project {scopeInput.ProjectPublicId.Value} not found.", "PROJECT_NOT_FOUND");
                    }

                    apiKey.AddScope(scopeInput.Permission, projectId);
                }

                await _dbContext.SaveChangesAsync(cancellationToken);
            }

            await tx.CommitAsync(cancellationToken);
        });

        // Runs only after the commit. If auditing throws, the key already exists, but the caller
        // never receives the raw secret.
        await _auditService.LogApiKeyCreatedAsync(
            request.UserId, null, organization.Id,
            apiKey.PublicId, apiKey.Name, null, cancellationToken);

        // The returned DTO is the only place the raw key leaves this handler.
        return new ApiKeyCreatedDto(
            apiKey.PublicId,
            apiKey.Name,
            fullKey,          // raw key — shown once
            keyPrefixDisplay, // short prefix for display
            apiKey.ExpiresAt);
    }

    /// <summary>
    /// Gives the stored form of the key from the shared hashing helper.
    /// </summary>
    private static string ComputeSha256Hash(string input) => Hashing.Sha256HexLower(input);
}
