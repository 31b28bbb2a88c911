/*
 * Stores an authentication override on a single test case and answers with a masked view of what
 * was requested. A missing or soft-deleted test case ends in NotFoundException. The mode string is
 * parsed ignoring case, and an encrypted config is produced only for Custom with a Config; any
 * other combination saves the mode with a null config. The source is reported as "testCase", and
 * the response reflects the request rather than a reread of the entity.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Testing.Application.Commands.SetTestCaseAuth;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Domain.Enums;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Modules.Testing.Infrastructure.Services;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class SetTestCaseAuthCommandHandler : ICommandHandler<SetTestCaseAuthCommand, ResolvedAuthDto>
{
    private readonly TestingDbContext _dbContext;
    private readonly IAuthConfigSerializer _serializer;

    public SetTestCaseAuthCommandHandler(TestingDbContext dbContext, IAuthConfigSerializer serializer)
    {
        _dbContext = dbContext;
        _serializer = serializer;
    }

    public async Task<ResolvedAuthDto> Handle(SetTestCaseAuthCommand request, CancellationToken cancellationToken)
    {
        var testCase = await _dbContext.TestCases
            .FirstOrDefaultAsync(tc => tc.PublicId == request.TestCasePublicId && !tc.IsDeleted, cancellationToken);

        if (testCase is null)
        {
            throw new NotFoundException("Test case not found.", "TEST_CASE_NOT_FOUND");
        }

        // Parse the auth mode from the request
        var authMode = Enum.Parse<AuthMode>(request.Override.AuthMode, ignoreCase: true);

        // Serialize and encrypt auth config if mode is Custom
        string? encryptedConfig = null;
        // Encryption happens before SetAuthOverride, so this handler passes the entity only
        // ciphertext or null, and SaveChangesAsync persists the mode and config together.
        if (authMode == AuthMode.Custom && request.Override.Config is not null)
        {
            var authConfig = AuthConfigMapper.MapToAuthConfig(request.Override.Config);
            encryptedConfig = _serializer.SerializeAndEncrypt(authConfig);
        }

        testCase.SetAuthOverride(authMode, encryptedConfig);
        testCase.SetModified(request.UserId);
        await _dbContext.SaveChangesAsync(cancellationToken);

        // Build the response with masked secrets
        var configType = authMode switch
        {
            AuthMode.Custom when request.Override.Config is not null => request.Override.Config.Type,
            AuthMode.None => "none",
            _ => "inherit",
        };

        // Mode None maps to configType "none", and any other mode, including Custom without a
        // Config, maps to "inherit". Masking is skipped whenever no Config is present.
        var maskedConfig = authMode == AuthMode.Custom && request.Override.Config is not null
            ? _serializer.MaskSecrets(AuthConfigMapper.MapToAuthConfig(request.Override.Config))
            : null;

        return new ResolvedAuthDto(configType, authMode.ToString().ToLowerInvariant(), "testCase", maskedConfig);
    }
}
