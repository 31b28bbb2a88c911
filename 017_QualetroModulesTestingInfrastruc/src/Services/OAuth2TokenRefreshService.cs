/*
 * Supplies a usable OAuth2 access token for an environment, backed by encrypted token rows.
 * EnsureValidTokenAsync reads the active row. It returns the decrypted token if it is not within
 * 30 seconds of expiry. Otherwise it refreshes the token through the refresh token when
 * auto-refresh is on, or requests a fresh one when there is no row or no refresh token. A fresh
 * token is persisted after all earlier active rows are deactivated, under the tenant stamp of the
 * environment's organization. It returns null when auto-refresh is off for an expired token, or
 * when the grant type needs user interaction.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Domain.Enums;
using Qualetro.Modules.Testing.Domain.ValueObjects;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.Security;
using Qualetro.Shared.Tenancy;

namespace Qualetro.Modules.Testing.Infrastructure.Services;

public class OAuth2TokenRefreshService(
    TestingDbContext dbContext,
    ProjectsDbContext projectsDbContext,
    IOAuth2TokenService tokenService,
    ISecretEncryptionService encryption,
    ILogger<OAuth2TokenRefreshService> logger) : IOAuth2TokenRefreshService
{
    /// <summary>
    /// Tokens count as expired 30 seconds early, so an expiry of 12:00:00 is treated as expired
    /// from 11:59:30.
    /// </summary>
    private static readonly TimeSpan ExpiryBuffer = TimeSpan.FromSeconds(30);

    public async Task<string?> EnsureValidTokenAsync(OAuth2AuthConfig config, long environmentId, CancellationToken ct)
    {
        // Only active rows for this environment are considered.
        var token = await dbContext.OAuth2Tokens
            .FirstOrDefaultAsync(t => t.EnvironmentId == environmentId && t.IsActive, ct);

        if (token is null)
            return await RequestAndPersistTokenAsync(config, environmentId, ct);

        // A row with no expiry is never treated as expired.
        if (!IsExpiredOrExpiringSoon(token.ExpiresAt))
            return encryption.Decrypt(token.AccessToken);

        // An expired token with auto-refresh off yields null, and no new token is requested.
        if (!config.AutoRefresh)
            return null;

        if (string.IsNullOrEmpty(token.RefreshToken))
            return await RequestAndPersistTokenAsync(config, environmentId, ct);

        // Any failure in decryption, refresh or saving is rethrown as InvalidOperationException,
        // with the original exception as the inner exception.
        try
        {
            var refreshTokenPlaintext = encryption.Decrypt(token.RefreshToken);
            var result = await tokenService.RefreshTokenAsync(config, refreshTokenPlaintext, ct);

            // Tokens are stored encrypted. An ExpiresIn of 3600 sets the expiry one hour from now,
            // and a missing value passes null.
            token.UpdateToken(
                encryption.Encrypt(result.AccessToken),
                result.RefreshToken is not null ? encryption.Encrypt(result.RefreshToken) : null,
                result.ExpiresIn.HasValue ? DateTime.UtcNow.AddSeconds(result.ExpiresIn.Value) : null);

            await dbContext.SaveChangesAsync(ct);
            return result.AccessToken;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"OAuth2 token refresh failed: {ex.Message}", ex);
        }
    }

    private async Task<string?> RequestAndPersistTokenAsync(OAuth2AuthConfig config, long environmentId, CancellationToken ct)
    {
        // Only grant types that can issue without user interaction can run here;
        // AuthorizationCode requires an interactive consent, so leave it to the UI.
        if (config.GrantType is not (OAuth2GrantType.ClientCredentials or OAuth2GrantType.Password))
            return null;

        // This request sits outside any try block, so its errors reach the caller unwrapped.
        var tokenResult = await tokenService.RequestTokenAsync(config, null, ct);

        var organizationId = await projectsDbContext.Environments
            .Where(e => e.Id == environmentId)
            .Select(e => (long?)e.OrganizationId)
            .FirstOrDefaultAsync(ct);

        // No org means we can't stamp the row; just hand back the token for this
        // request rather than failing the run.
        if (organizationId is null)
        {
            logger.LogWarning("OAuth2 fallback token for unknown environment {EnvironmentId} not persisted", environmentId);
            return tokenResult.AccessToken;
        }

        var expiresAt = tokenResult.ExpiresIn.HasValue
            ? DateTime.UtcNow.AddSeconds(tokenResult.ExpiresIn.Value)
            : (DateTime?)null;

        // The stamp scope lasts until the method returns, covering both the deactivation and the
        // save.
        using var stamp = TenantStampContext.For(organizationId.Value);

        // Deactivates every active row, so after the save the new token is the only active one.
        foreach (var existing in await dbContext.OAuth2Tokens
            .Where(t => t.EnvironmentId == environmentId && t.IsActive)
            .ToListAsync(ct))
        {
            existing.Deactivate();
        }

        var newToken = OAuth2Token.Create(
            environmentId,
            $"Auto {DateTime.UtcNow:yyyy-MM-dd HH:mm}",
            encryption.Encrypt(tokenResult.AccessToken),
            tokenResult.RefreshToken is not null ? encryption.Encrypt(tokenResult.RefreshToken) : null,
            expiresAt,
            tokenResult.Scope,
            config.GrantType);

        dbContext.OAuth2Tokens.Add(newToken);
        // A single SaveChanges persists both the deactivations and the new row.
        await dbContext.SaveChangesAsync(ct);

        return tokenResult.AccessToken;
    }

    private static bool IsExpiredOrExpiringSoon(DateTime? expiresAt)
    {
        if (!expiresAt.HasValue) return false;
        return expiresAt.Value <= DateTime.UtcNow.Add(ExpiryBuffer);
    }
}
