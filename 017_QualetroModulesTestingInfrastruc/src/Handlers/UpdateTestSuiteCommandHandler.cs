/*
 * Applies an edit to a test suite and returns its refreshed detail view. Handle loads the suite
 * with its test cases and updates name, description and tags. It can also change the fixture scope
 * and three optional references: pre-run seed, post-run seed and reset snapshot. The Resolve
 * helpers turn each public Guid into an internal id within the suite's project, failing before
 * anything is saved. After an optional optimistic-concurrency save, the Lookup helpers map the
 * stored internal ids back to public Guids for the DTO.
 */
using System.Text.Json;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Testing.Application.Commands.UpdateTestSuite;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Domain.Enums;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class UpdateTestSuiteCommandHandler : ICommandHandler<UpdateTestSuiteCommand, TestSuiteDetailDto>
{
    private readonly TestingDbContext _dbContext;

    public UpdateTestSuiteCommandHandler(TestingDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<TestSuiteDetailDto> Handle(UpdateTestSuiteCommand request, CancellationToken cancellationToken)
    {
        // The filtered Include orders the loaded test cases by Order, which is the sequence the
        // returned DTO lists them in.
        var testSuite = await _dbContext.TestSuites
            .Include(s => s.TestCases.OrderBy(c => c.Order))
            .FirstOrDefaultAsync(s => s.PublicId == request.TestSuitePublicId, cancellationToken);

        if (testSuite == null)
        {
            throw new NotFoundException("Test suite not found.", "TEST_SUITE_NOT_FOUND");
        }

        // Null or empty tags are stored as null rather than "[]"; for example ["smoke","api"] is
        // stored as the JSON text ["smoke","api"].
        var tagsJson = request.Tags is { Length: > 0 }
            ? JsonSerializer.Serialize(request.Tags)
            : null;

        testSuite.Update(request.Name, request.Description, tagsJson);

        // A null fixture scope leaves the current value untouched, so this path cannot clear it.
        if (request.FixtureScopeJson is not null)
            testSuite.SetFixtureScope(request.FixtureScopeJson);

        // The Set flag separates "not sent" from "sent as null". When it is set with a null id,
        // the resolver returns null and the reference is cleared. When it is set with a Guid, that
        // seed must exist in this project or NotFoundException stops the request.
        if (request.PreRunSeedIdSet)
        {
            var preSeedId = await ResolveSeedInternalIdAsync(request.PreRunSeedPublicId, testSuite.ProjectId, cancellationToken);
            testSuite.SetPreRunSeed(preSeedId);
        }

        if (request.PostRunSeedIdSet)
        {
            var postSeedId = await ResolveSeedInternalIdAsync(request.PostRunSeedPublicId, testSuite.ProjectId, cancellationToken);
            testSuite.SetPostRunSeed(postSeedId);
        }

        if (request.ResetSnapshotIdSet)
        {
            var snapId = await ResolveSnapshotInternalIdAsync(request.ResetSnapshotPublicId, testSuite.ProjectId, cancellationToken);
            testSuite.SetResetSnapshot(snapId);
        }

        testSuite.SetModified(request.ModifierUserId);

        // Overriding the tracked original RowVersion with the client's value makes the save
        // compare against the version the client last saw rather than the one just loaded.
        if (request.ExpectedRowVersion is not null)
        {
            _dbContext.Entry(testSuite).Property(e => e.RowVersion).OriginalValue = request.ExpectedRowVersion;
        }

        await _dbContext.SaveChangesAsync(cancellationToken);

        // Built from the test cases already loaded with the suite, in Order sequence; the nulls
        // and the zero fill DTO positions this handler does not populate.
        var testCaseDtos = testSuite.TestCases.Select(c => new TestCaseDto(
            c.PublicId,
            c.Name,
            c.Order,
            c.AuthMode.ToString().ToLowerInvariant(),
            TestCaseAuthOverride.ExtractAuthType(c.AuthMode, c.AuthOverrideJson),
            null,
            c.CreatedAt,
            c.ModifiedAt,
            c.FixtureScopeJson,
            c.CaptureToFixtureName,
            null,
            null,
            0)).ToList();

        // These reads run after the save, so they reflect the references just stored; a null id
        // skips its query.
        var preSeedPublic = await LookupSeedPublicIdAsync(testSuite.PreRunSeedId, cancellationToken);
        var postSeedPublic = await LookupSeedPublicIdAsync(testSuite.PostRunSeedId, cancellationToken);
        var resetSnapshotPublic = await LookupSnapshotPublicIdAsync(testSuite.ResetSnapshotId, cancellationToken);

        // Tags are echoed from the request rather than re-read from the stored JSON, and
        // RowVersion is the value held after the save, for the client's next ExpectedRowVersion.
        return new TestSuiteDetailDto(
            testSuite.PublicId,
            testSuite.Name,
            testSuite.Description,
            request.Tags,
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
            null);
    }

    /// <summary>
    /// No IsDeleted filter here, so a suite still pointing at a deleted snapshot gets its Guid; a
    /// missing row yields null.
    /// </summary>
    private async Task<Guid?> LookupSnapshotPublicIdAsync(long? snapshotId, CancellationToken ct)
    {
        if (snapshotId is null) return null;
        return await _dbContext.Snapshots.AsNoTracking().Where(s => s.Id == snapshotId.Value).Select(s => (Guid?)s.PublicId).FirstOrDefaultAsync(ct);
    }

    /// <summary>
    /// A null public id passes through as null, meaning "clear the reference". Otherwise the
    /// snapshot must belong to the same project and not be deleted, and only its Id is projected.
    /// </summary>
    private async Task<long?> ResolveSnapshotInternalIdAsync(Guid? snapshotPublicId, long projectId, CancellationToken cancellationToken)
    {
        if (snapshotPublicId is null) return null;

        var snapshot = await _dbContext.Snapshots.AsNoTracking()
            .Where(s => s.PublicId == snapshotPublicId.Value && s.ProjectId == projectId && !s.IsDeleted)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (snapshot == null)
            throw new NotFoundException("Snapshot not found.", "SNAPSHOT_NOT_FOUND");

        return snapshot.Id;
    }

    /// <summary>
    /// Mirrors the snapshot lookup: no deleted filter, and null for a null id or a missing row.
    /// </summary>
    private async Task<Guid?> LookupSeedPublicIdAsync(long? seedId, CancellationToken ct)
    {
        if (seedId is null) return null;
        return await _dbContext.Seeds.AsNoTracking().Where(s => s.Id == seedId.Value).Select(s => (Guid?)s.PublicId).FirstOrDefaultAsync(ct);
    }

    /// <summary>
    /// Same rules as the snapshot resolver: a null id clears the reference, and a seed outside the
    /// project or deleted raises SEED_NOT_FOUND.
    /// </summary>
    private async Task<long?> ResolveSeedInternalIdAsync(Guid? seedPublicId, long projectId, CancellationToken cancellationToken)
    {
        if (seedPublicId is null) return null;

        var seed = await _dbContext.Seeds.AsNoTracking()
            .Where(s => s.PublicId == seedPublicId.Value && s.ProjectId == projectId && !s.IsDeleted)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (seed == null)
            throw new NotFoundException("Seed not found.", "SEED_NOT_FOUND");

        return seed.Id;
    }
}
