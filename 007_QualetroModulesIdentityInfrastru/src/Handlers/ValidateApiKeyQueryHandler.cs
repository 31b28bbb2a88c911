using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Application.Queries.ValidateApiKey;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Security;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers;

/// <summary>
/// Authenticates a raw API key: it is looked up by the lowercase hex SHA-256 of the full key, the
/// same hash <see cref="CreateApiKeyCommandHandler"/> stores. Missing, unknown, deleted, revoked
/// and expired keys, and keys of a deleted organization, are refused; a valid key yields its
/// organization, its creator (whose rights it carries) and its scopes.
/// </summary>
public class ValidateApiKeyQueryHandler : IQueryHandler<ValidateApiKeyQuery, ApiKeyValidationResult>
{
    private readonly IdentityDbContext _dbContext;

    public ValidateApiKeyQueryHandler(IdentityDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<ApiKeyValidationResult> Handle(ValidateApiKeyQuery request, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.ApiKey))
            return Invalid("API key is missing.");

        var keyHash = Hashing.Sha256HexLower(request.ApiKey.Trim());

        // No tenant is known before the key is authenticated, so query filters are bypassed and
        // deleted keys are excluded explicitly.
        var apiKey = await _dbContext.ApiKeys
            .IgnoreQueryFilters()
            .Include(k => k.Scopes)
            .FirstOrDefaultAsync(k => k.KeyHash == keyHash && !k.IsDeleted, cancellationToken);

        if (apiKey is null)
            return Invalid("Invalid API key.");

        if (apiKey.IsRevoked)
            return Invalid("API key has been revoked.");

        if (apiKey.ExpiresAt is not null && apiKey.ExpiresAt <= DateTime.UtcNow)
            return Invalid("API key has expired.");

        var organizationExists = await _dbContext.Organizations
            .IgnoreQueryFilters()
            .AnyAsync(o => o.Id == apiKey.OrganizationId && !o.IsDeleted, cancellationToken);

        if (!organizationExists)
            return Invalid("The API key's organization no longer exists.");

        // Last use is stamped only after every check passes.
        apiKey.UpdateLastUsed();
        await _dbContext.SaveChangesAsync(cancellationToken);

        var scopes = apiKey.Scopes
            .Select(s => new ApiKeyScopeDto(s.Permission, s.ProjectId))
            .ToList();

        return new ApiKeyValidationResult(
            IsValid: true,
            OrganizationId: apiKey.OrganizationId,
            UserId: apiKey.CreatedByUserId,
            ErrorMessage: null,
            Scopes: scopes,
            ApiKeyName: apiKey.Name);
    }

    private static ApiKeyValidationResult Invalid(string message) => new(false, null, null, message);
}
