/*
 * Refreshes a stored OAuth 2.0 token for a project and returns its updated summary. The handler
 * resolves the project, loads the token, and checks that the token's environment belongs to that
 * project. It then picks the auth configuration, decrypts it, substitutes variables into it, and
 * exchanges the decrypted refresh token through the token service. The new values are encrypted,
 * written back to the tracked token entity and saved in one SaveChangesAsync call.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Commands.RefreshOAuth2Token;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Domain.ValueObjects;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Modules.Testing.Infrastructure.Services;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Qualetro.Shared.Security;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class RefreshOAuth2TokenCommandHandler : ICommandHandler<RefreshOAuth2TokenCommand, OAuth2TokenDto>
{
    private readonly TestingDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IAuthConfigSerializer _serializer;
    private readonly IOAuth2TokenService _tokenService;
    private readonly ISecretEncryptionService _encryption;
    private readonly IAuthResolutionService _authResolution;

    public RefreshOAuth2TokenCommandHandler(
        TestingDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IAuthConfigSerializer serializer,
        IOAuth2TokenService tokenService,
        ISecretEncryptionService encryption,
        IAuthResolutionService authResolution)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _serializer = serializer;
        _tokenService = tokenService;
        _encryption = encryption;
        _authResolution = authResolution;
    }

    public async Task<OAuth2TokenDto> Handle(RefreshOAuth2TokenCommand request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // The lookup is by public id alone and is tracked, because this same entity is updated and
        // saved at the end of the method.
        var token = await _dbContext.OAuth2Tokens
            .FirstOrDefaultAsync(t => t.PublicId == request.TokenPublicId, cancellationToken);
        if (token == null)
            throw new NotFoundException("Token not found.", "TOKEN_NOT_FOUND");

        // Verify token belongs to the resolved project via its environment
        var tokenEnvInProject = await _projectsDbContext.Environments
            .Where(e => e.Id == token.EnvironmentId && e.ProjectId == projectId)
            .Select(e => new { e.Id, e.PublicId })
            .FirstOrDefaultAsync(cancellationToken);
        // A token whose environment is in another project gets the same TOKEN_NOT_FOUND error as a
        // missing token, so callers cannot tell the two cases apart.
        if (tokenEnvInProject == null)
            throw new NotFoundException("Token not found.", "TOKEN_NOT_FOUND");

        // Verify refresh token exists
        if (string.IsNullOrEmpty(token.RefreshToken))
            throw new ValidationException("Token has no refresh token. Please request a new token.", "NO_REFRESH_TOKEN");

        // Resolve auth config with priority
        string? authConfigJson = null;

        // The environment's own config wins. The read is no-tracking because it is never modified.
        var envAuth = await _dbContext.EnvironmentAuthConfigs
            .AsNoTracking()
            .FirstOrDefaultAsync(e => e.EnvironmentId == token.EnvironmentId, cancellationToken);

        if (envAuth != null)
        {
            authConfigJson = envAuth.AuthConfigJson;
        }
        else if (request.SuitePublicId != null)
        {
            // The suite override is consulted only when the environment has no config, and only
            // for a suite in the same resolved project. If there is no such suite, or its override
            // is null, the check below fails.
            authConfigJson = await _dbContext.TestSuites
                .Where(s => s.PublicId == request.SuitePublicId && s.ProjectId == projectId)
                .Select(s => s.AuthOverrideJson)
                .FirstOrDefaultAsync(cancellationToken);
        }

        // Neither source yielded a config.
        if (authConfigJson == null)
            throw new ValidationException("No auth configuration found for this environment.", "AUTH_CONFIG_NOT_FOUND");

        var authConfig = _serializer.DeserializeAndDecrypt(authConfigJson);

        // Other auth kinds, and a null result from the serializer, are rejected here before any
        // token call is made.
        if (authConfig is not OAuth2AuthConfig oauth2Config)
            throw new ValidationException("Auth is not configured as OAuth 2.0.", "AUTH_NOT_OAUTH2");

        // Resolve variable references before token operations
        oauth2Config = (OAuth2AuthConfig)await _authResolution.SubstituteVariablesAsync(
            oauth2Config, tokenEnvInProject.PublicId, request.ProjectPublicId,
            request.UserId, cancellationToken);

        // The refresh token is stored encrypted, so it is decrypted only for the outgoing refresh
        // call.
        var refreshToken = _encryption.Decrypt(token.RefreshToken);

        // Execute refresh
        var result = await _tokenService.RefreshTokenAsync(oauth2Config, refreshToken, cancellationToken);

        // Update stored token
        var expiresAt = result.ExpiresIn.HasValue
            ? DateTime.UtcNow.AddSeconds(result.ExpiresIn.Value)
            : (DateTime?)null;

        // An ExpiresIn of 3600 gives an expiry one hour after the current UTC time. A missing
        // ExpiresIn passes null. The access token, and a refresh token when the provider returns
        // one, are encrypted before storage.
        token.UpdateToken(
            _encryption.Encrypt(result.AccessToken),
            result.RefreshToken != null ? _encryption.Encrypt(result.RefreshToken) : null,
            expiresAt);

        // This must run before SaveChangesAsync so the audit change is persisted in the same save.
        token.SetModified(request.UserId);
        await _dbContext.SaveChangesAsync(cancellationToken);

        // The scope comes from the refresh response when the provider sent one, otherwise from the
        // stored token. ExpiresAt reflects the values just written.
        return new OAuth2TokenDto(
            token.PublicId, token.TokenName, result.Scope ?? token.Scope,
            token.GrantType, token.IsActive, token.ExpiresAt, token.IsExpired,
            token.CreatedAt, token.ModifiedAt);
    }
}
