/*
 * Sets or clears a test suite's authentication override and returns a view of it with secrets
 * masked. The suite must exist and not be soft-deleted, or NotFoundException is thrown. Only
 * Custom with a Config gets a mapped, encrypted config string, and every other case stores null
 * next to the mode. The response is built from the request, not read back from storage, and names
 * "suite" as its source.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Testing.Application.Commands.SetSuiteAuth;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Domain.Enums;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Modules.Testing.Infrastructure.Services;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class SetSuiteAuthCommandHandler : ICommandHandler<SetSuiteAuthCommand, ResolvedAuthDto>
{
    private readonly TestingDbContext _dbContext;
    private readonly IAuthConfigSerializer _serializer;

    public SetSuiteAuthCommandHandler(TestingDbContext dbContext, IAuthConfigSerializer serializer)
    {
        _dbContext = dbContext;
        _serializer = serializer;
    }

    public async Task<ResolvedAuthDto> Handle(SetSuiteAuthCommand request, CancellationToken cancellationToken)
    {
        var suite = await _dbContext.TestSuites
            .FirstOrDefaultAsync(s => s.PublicId == request.SuitePublicId && !s.IsDeleted, cancellationToken);

        if (suite is null)
        {
            throw new NotFoundException("Test suite not found.", "TEST_SUITE_NOT_FOUND");
        }

        // Parse the auth mode from the request
        var authMode = Enum.Parse<AuthMode>(request.Override.AuthMode, ignoreCase: true);

        // Serialize and encrypt auth config if mode is Custom
        string? encryptedConfig = null;
        // Enum.Parse throws above, before anything changes, when the text is neither a member name
        // nor a number; Custom without a Config falls through here and is saved with a null
        // config.
        if (authMode == AuthMode.Custom && request.Override.Config is not null)
        {
            var authConfig = AuthConfigMapper.MapToAuthConfig(request.Override.Config);
            encryptedConfig = _serializer.SerializeAndEncrypt(authConfig);
        }

        suite.SetAuthOverride(authMode, encryptedConfig);
        suite.SetModified(request.UserId);
        await _dbContext.SaveChangesAsync(cancellationToken);

        // Build the response with masked secrets
        var configType = authMode switch
        {
            AuthMode.Custom when request.Override.Config is not null => request.Override.Config.Type,
            AuthMode.None => "none",
            _ => "inherit",
        };

        // Example: mode "Custom" with no Config yields configType "inherit", authMode "custom" and
        // a null maskedConfig. The config is mapped a second time because only the encrypted form
        // was kept.
        var maskedConfig = authMode == AuthMode.Custom && request.Override.Config is not null
            ? _serializer.MaskSecrets(AuthConfigMapper.MapToAuthConfig(request.Override.Config))
            : null;

        return new ResolvedAuthDto(configType, authMode.ToString().ToLowerInvariant(), "suite", maskedConfig);
    }
}
