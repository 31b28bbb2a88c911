/*
 * Exchanges an OAuth 2.0 authorization code for a token and stores it against a project
 * environment. Handle first resolves the project and environment through the projects context,
 * then reads the auth configuration JSON from the testing context. The configuration is decrypted,
 * checked to be OAuth 2.0, has its variables substituted and is passed to the token service. The
 * environment's active tokens are deactivated and the new token is added with encrypted values;
 * both changes are written by one save, and only metadata is returned.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Commands.RequestOAuth2Token;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Domain.Enums;
using Qualetro.Modules.Testing.Domain.ValueObjects;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Modules.Testing.Infrastructure.Services;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Qualetro.Shared.Security;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class RequestOAuth2TokenCommandHandler : ICommandHandler<RequestOAuth2TokenCommand, OAuth2TokenDto>
{
    private readonly TestingDbContext _dbContext;
    /// <summary>
    /// Projects and environments are read from this separate context, while auth configs, suites
    /// and tokens come from _dbContext.
    /// </summary>
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IAuthConfigSerializer _serializer;
    private readonly IOAuth2TokenService _tokenService;
    private readonly ISecretEncryptionService _encryption;
    private readonly IAuthResolutionService _authResolution;

    public RequestOAuth2TokenCommandHandler(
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

    public async Task<OAuth2TokenDto> Handle(RequestOAuth2TokenCommand request, CancellationToken cancellationToken)
    {
        // The resolved project id scopes the environment and suite lookups below, so ids from
        // another project never match.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Only the environment's internal Id is projected; if no environment with that public id
        // belongs to the project, NotFoundException is thrown.
        var environment = await _projectsDbContext.Environments
            .Where(e => e.PublicId == request.EnvironmentPublicId && e.ProjectId == projectId)
            .Select(e => new { e.Id })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Environment not found.", "ENVIRONMENT_NOT_FOUND");

        var configJson = await _dbContext.EnvironmentAuthConfigs
            .AsNoTracking()
            .FirstOrDefaultAsync(e => e.EnvironmentId == environment.Id, cancellationToken);

        string? authJson = null;

        // The environment's own config takes precedence, and the suite override is read only when
        // no environment config row exists. For example, if both exist, the suite id is ignored.
        if (configJson != null)
        {
            authJson = configJson.AuthConfigJson;
        }
        else if (request.SuitePublicId.HasValue)
        {
            // The suite must belong to the same project; if it is absent or its override is null,
            // authJson stays null.
            authJson = await _dbContext.TestSuites
                .Where(s => s.PublicId == request.SuitePublicId.Value && s.ProjectId == projectId)
                .Select(s => s.AuthOverrideJson)
                .FirstOrDefaultAsync(cancellationToken);
        }

        // Reached when neither the environment config nor a suite override supplied JSON.
        if (authJson == null)
            throw new ValidationException("No auth configuration found for this environment.", "AUTH_CONFIG_NOT_FOUND");

        var authConfig = _serializer.DeserializeAndDecrypt(authJson);

        // Any other configured auth type is rejected here, before variable substitution or a
        // network call.
        if (authConfig is not OAuth2AuthConfig oauth2Config)
            throw new ValidationException("Auth is not configured as OAuth 2.0.", "AUTH_NOT_OAUTH2");

        var substituted = await _authResolution.SubstituteVariablesAsync(
            oauth2Config, request.EnvironmentPublicId, request.ProjectPublicId, request.UserId, cancellationToken);

        // The cast expects substitution to return an OAuth2AuthConfig; any other type would raise
        // InvalidCastException.
        var clientSubstituted = (OAuth2AuthConfig)substituted;

        // Exchange for real token
        var result = await _tokenService.RequestTokenAsync(clientSubstituted, request.AuthorizationCode, cancellationToken);

        // Calculate expiry
        var expiresAt = result.ExpiresIn.HasValue
            ? DateTime.UtcNow.AddSeconds(result.ExpiresIn.Value)
            : (DateTime?)null;

        // Deactivate existing tokens for this environment
        var existingTokens = await _dbContext.OAuth2Tokens
            .Where(t => t.EnvironmentId == environment.Id && t.IsActive)
            .ToListAsync(cancellationToken);

        // These tokens are tracked because the query has no AsNoTracking, so their deactivation is
        // saved by the same SaveChangesAsync call as the new token.
        foreach (var existing in existingTokens)
            existing.Deactivate();

        // Encrypt tokens before storage
        var encryptedAccessToken = _encryption.Encrypt(result.AccessToken);
        // A refresh token is optional in the response; when absent, null is stored instead of an
        // encrypted value.
        var encryptedRefreshToken = result.RefreshToken != null
            ? _encryption.Encrypt(result.RefreshToken)
            : null;

        // Create new token
        var tokenName = request.TokenName ?? $"Token {DateTime.UtcNow:yyyy-MM-dd HH:mm}";
        var token = OAuth2Token.Create(
            environmentId: environment.Id,
            tokenName: tokenName,
            accessToken: encryptedAccessToken,
            refreshToken: encryptedRefreshToken,
            expiresAt: expiresAt,
            scope: result.Scope,
            grantType: clientSubstituted.GrantType);

        // Audit fields are set before the entity is added to the context.
        token.SetCreated(request.UserId);
        _dbContext.OAuth2Tokens.Add(token);
        await _dbContext.SaveChangesAsync(cancellationToken);

        // The encrypted access and refresh tokens are deliberately absent from the returned DTO.
        return new OAuth2TokenDto(
            token.PublicId, token.TokenName, token.Scope, token.GrantType,
            token.IsActive, token.ExpiresAt, token.IsExpired,
            token.CreatedAt, token.ModifiedAt);
    }
}
