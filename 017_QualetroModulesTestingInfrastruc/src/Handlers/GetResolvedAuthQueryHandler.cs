/*
 * Resolves which authentication settings apply to a test suite or test case by walking from the
 * most specific level outward, and returns a DTO with secrets masked. A test case's own setting
 * wins, then its suite's, then the environment's stored config, while a suite starts at its own
 * level. At each level, a None mode stops the search with no config, and a Custom mode with stored
 * override JSON stops it with that config decrypted and masked. The environment step reads from
 * two contexts: the projects context maps the public environment id to its internal key, and the
 * testing context holds the auth config for that key. The DTO's second and third values record the
 * mode and the level that decided the result.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Testing.Application.Queries.GetResolvedAuth;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Enums;
using Qualetro.Modules.Testing.Domain.ValueObjects;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Modules.Testing.Infrastructure.Services;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class GetResolvedAuthQueryHandler : IQueryHandler<GetResolvedAuthQuery, ResolvedAuthDto>
{
    private readonly TestingDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IAuthConfigSerializer _serializer;

    public GetResolvedAuthQueryHandler(
        TestingDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IAuthConfigSerializer serializer)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _serializer = serializer;
    }

    /// <summary>
    /// Dispatches on the entity type by exact, case-sensitive string match, and any other value,
    /// including null, raises a validation error with code INVALID_ENTITY_TYPE.
    /// </summary>
    public async Task<ResolvedAuthDto> Handle(GetResolvedAuthQuery request, CancellationToken cancellationToken)
    {
        if (request.EntityType == "suite")
        {
            return await ResolveSuiteAuthAsync(request.EntityPublicId, request.EnvironmentPublicId, cancellationToken);
        }
        else if (request.EntityType == "testCase")
        {
            return await ResolveTestCaseAuthAsync(request.EntityPublicId, request.EnvironmentPublicId, cancellationToken);
        }
        else
        {
            throw new ValidationException($"Invalid entity type: {request.EntityType}", "INVALID_ENTITY_TYPE");
        }
    }

    private async Task<ResolvedAuthDto> ResolveSuiteAuthAsync(Guid suitePublicId, Guid? environmentPublicId, CancellationToken ct)
    {
        // Soft-deleted suites are filtered out, so they are reported as not found.
        var suite = await _dbContext.TestSuites
            .AsNoTracking()
            .FirstOrDefaultAsync(s => s.PublicId == suitePublicId && !s.IsDeleted, ct);

        if (suite == null)
        {
            throw new NotFoundException("Test suite not found.", "TEST_SUITE_NOT_FOUND");
        }

        if (suite.AuthMode == AuthMode.None)
        {
            return new ResolvedAuthDto("none", "none", "suite", null);
        }

        // A Custom mode with no stored override JSON is not treated as custom and falls through to
        // the environment step, as any other mode does.
        if (suite.AuthMode == AuthMode.Custom && suite.AuthOverrideJson != null)
        {
            var authConfig = _serializer.DeserializeAndDecrypt(suite.AuthOverrideJson);
            return new ResolvedAuthDto(authConfig.Type, "custom", "suite", _serializer.MaskSecrets(authConfig));
        }

        return await ResolveEnvironmentAuthAsync(environmentPublicId, ct);
    }

    private async Task<ResolvedAuthDto> ResolveTestCaseAuthAsync(Guid testCasePublicId, Guid? environmentPublicId, CancellationToken ct)
    {
        var testCase = await _dbContext.TestCases
            .AsNoTracking()
            .Include(tc => tc.TestSuite)
            .FirstOrDefaultAsync(tc => tc.PublicId == testCasePublicId && !tc.IsDeleted, ct);

        if (testCase == null)
        {
            throw new NotFoundException("Test case not found.", "TEST_CASE_NOT_FOUND");
        }

        if (testCase.AuthMode == AuthMode.None)
        {
            return new ResolvedAuthDto("none", "none", "testCase", null);
        }

        if (testCase.AuthMode == AuthMode.Custom && testCase.AuthOverrideJson != null)
        {
            var authConfig = _serializer.DeserializeAndDecrypt(testCase.AuthOverrideJson);
            return new ResolvedAuthDto(authConfig.Type, "custom", "testCase", _serializer.MaskSecrets(authConfig));
        }

        var suite = testCase.TestSuite;
        if (suite.AuthMode == AuthMode.None)
        {
            return new ResolvedAuthDto("none", "none", "suite", null);
        }

        if (suite.AuthMode == AuthMode.Custom && suite.AuthOverrideJson != null)
        {
            var authConfig = _serializer.DeserializeAndDecrypt(suite.AuthOverrideJson);
            return new ResolvedAuthDto(authConfig.Type, "custom", "suite", _serializer.MaskSecrets(authConfig));
        }

        return await ResolveEnvironmentAuthAsync(environmentPublicId, ct);
    }

    private async Task<ResolvedAuthDto> ResolveEnvironmentAuthAsync(Guid? environmentPublicId, CancellationToken ct)
    {
        // With no environment given, the result is a "none" type reported as inherited from the
        // environment level.
        if (!environmentPublicId.HasValue)
        {
            return new ResolvedAuthDto("none", "inherit", "environment", null);
        }

        var environmentId = await _projectsDbContext.Environments
            .Where(e => e.PublicId == environmentPublicId.Value)
            .Select(e => e.Id)
            .FirstOrDefaultAsync(ct);

        // FirstOrDefaultAsync on a projected int yields 0 when no environment has that public id,
        // so 0 here means an unknown environment, which is answered the same way as a missing one.
        if (environmentId == 0)
        {
            return new ResolvedAuthDto("none", "inherit", "environment", null);
        }

        var environmentAuthConfig = await _dbContext.EnvironmentAuthConfigs
            .AsNoTracking()
            .FirstOrDefaultAsync(e => e.EnvironmentId == environmentId, ct);

        if (environmentAuthConfig == null)
        {
            return new ResolvedAuthDto("none", "inherit", "environment", null);
        }

        // Even a found config is labelled "inherit", because reaching this level means neither the
        // entity nor its suite decided the result themselves.
        var authConfig = _serializer.DeserializeAndDecrypt(environmentAuthConfig.AuthConfigJson);
        return new ResolvedAuthDto(authConfig.Type, "inherit", "environment", _serializer.MaskSecrets(authConfig));
    }
}
