/*
 * Loads one test suite by its public id and turns it into a detail DTO without tracking any
 * entities. The suite and its test cases come back in one query, and a missing suite raises
 * NotFoundException. The seed, snapshot and folder references are stored as internal ids, so each
 * one that is set costs one more small query to fetch its public GUID. These lookups run one after
 * another on the same context before the DTO is built.
 */
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Qualetro.Modules.Testing.Application.Queries.GetTestSuiteById;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class GetTestSuiteByIdQueryHandler : IQueryHandler<GetTestSuiteByIdQuery, TestSuiteDetailDto>
{
    private readonly TestingDbContext _dbContext;

    public GetTestSuiteByIdQueryHandler(TestingDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<TestSuiteDetailDto> Handle(GetTestSuiteByIdQuery request, CancellationToken cancellationToken)
    {
        // The filtered Include sorts the loaded TestCases by Order, so the DTO list keeps that
        // order without a later sort.
        var testSuite = await _dbContext.TestSuites
            .AsNoTracking()
            .Include(s => s.TestCases.OrderBy(c => c.Order))
            .FirstOrDefaultAsync(s => s.PublicId == request.TestSuitePublicId, cancellationToken);

        if (testSuite == null)
            throw new NotFoundException("Test suite not found.", "TEST_SUITE_NOT_FOUND");

        // Auth mode is sent as the lowercased enum name, and the auth type is read from the
        // override JSON by ExtractAuthType; the sixth field is always null here.
        var testCaseDtos = testSuite.TestCases
            .Select(c => new TestCaseDto(
                c.PublicId,
                c.Name,
                c.Order,
                c.AuthMode.ToString().ToLowerInvariant(),
                TestCaseAuthOverride.ExtractAuthType(c.AuthMode, c.AuthOverrideJson),
                null,
                c.CreatedAt,
                c.ModifiedAt
            ))
            .ToList();

        // Tags are stored as a JSON array string, so text like ["smoke","api"] gives a two-element
        // array, while a null or empty column gives null rather than an empty array.
        var tags = string.IsNullOrEmpty(testSuite.Tags)
            ? null
            : JsonSerializer.Deserialize<string[]>(testSuite.Tags);

        // Resolve internal seed IDs → public GUIDs
        Guid? preSeedPublic = null;
        // Casting PublicId to Guid? makes FirstOrDefaultAsync return null, not Guid.Empty, when
        // the referenced seed row no longer exists.
        if (testSuite.PreRunSeedId.HasValue)
        {
            preSeedPublic = await _dbContext.Seeds
                .AsNoTracking()
                .Where(s => s.Id == testSuite.PreRunSeedId.Value)
                .Select(s => (Guid?)s.PublicId)
                .FirstOrDefaultAsync(cancellationToken);
        }
        Guid? postSeedPublic = null;
        if (testSuite.PostRunSeedId.HasValue)
        {
            postSeedPublic = await _dbContext.Seeds
                .AsNoTracking()
                .Where(s => s.Id == testSuite.PostRunSeedId.Value)
                .Select(s => (Guid?)s.PublicId)
                .FirstOrDefaultAsync(cancellationToken);
        }
        Guid? resetSnapshotPublic = null;
        if (testSuite.ResetSnapshotId.HasValue)
        {
            resetSnapshotPublic = await _dbContext.Snapshots
                .AsNoTracking()
                .Where(s => s.Id == testSuite.ResetSnapshotId.Value)
                .Select(s => (Guid?)s.PublicId)
                .FirstOrDefaultAsync(cancellationToken);
        }

        // Resolve internal folder ID → public GUID
        Guid? folderPublicId = null;
        if (testSuite.TestSuiteFolderId.HasValue)
        {
            folderPublicId = await _dbContext.TestSuiteFolders
                .AsNoTracking()
                .Where(f => f.Id == testSuite.TestSuiteFolderId.Value)
                .Select(f => (Guid?)f.PublicId)
                .FirstOrDefaultAsync(cancellationToken);
        }

        // RowVersion bytes are Base64-encoded so the DTO carries the concurrency token as text.
        return new TestSuiteDetailDto(
            testSuite.PublicId,
            testSuite.Name,
            testSuite.Description,
            tags,
            testSuite.AuthMode.ToString().ToLowerInvariant(),
            TestCaseAuthOverride.ExtractAuthType(testSuite.AuthMode, testSuite.AuthOverrideJson),
            testCaseDtos,
            testSuite.CreatedAt,
            testSuite.ModifiedAt,
            testSuite.FixtureScopeJson,
            preSeedPublic,
            postSeedPublic,
            resetSnapshotPublic,
            Convert.ToBase64String(testSuite.RowVersion),
            folderPublicId
        );
    }
}
