using Qualetro.Shared.Abstractions;
using Qualetro.Modules.Testing.Domain.Enums;

namespace Qualetro.Modules.Testing.Domain.Entities;

/// <summary>
/// Suite of test cases within a project, with optional auth override and fixture seed and snapshot
/// references.
/// </summary>
public class TestSuite : AuditableEntity, ISoftDeletable, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public long ProjectId { get; private set; }
    public string Name { get; private set; } = null!;
    public string? Description { get; private set; }
    public string? Tags { get; private set; }
    public int SortOrder { get; private set; }
    public long? TestSuiteFolderId { get; private set; }

    /// <summary>
    /// Per-suite auth override (Postman's collection-level Authorization).
    /// </summary>
    public AuthMode AuthMode { get; private set; }
    public string? AuthOverrideJson { get; private set; }

    /// <summary>
    /// Sub-directory wildcards this suite's environment fixture supersets
    /// (Manage Fixtures). Null = plain suite: resolves ONLY the env-ROOT fixture.
    /// </summary>
    public string? FixtureScopeJson { get; private set; }

    /// <summary>
    /// Pre-Run Script: a stored Seed+Snapshot CHAIN (null = no pre-run step)
    /// applied to prepare the fixture before the suite runs. Ref-flagged (a
    /// referenced seed can't be deleted).
    /// </summary>
    public long? PreRunSeedId { get; private set; }

    /// <summary>
    /// Post-Run Script: chain applied after the suite regardless of pass/fail
    /// (tear down / leave a known post-state). Null = none.
    /// </summary>
    public long? PostRunSeedId { get; private set; }

    /// <summary>
    /// Reset Endpoint: a stored Snapshot restored before EACH test when the
    /// environment fixture strategy is <c>resetByEndpoint</c>. Null = no reset.
    /// Ref-flagged (a referenced snapshot can't be deleted).
    /// </summary>
    public long? ResetSnapshotId { get; private set; }

    public bool IsDeleted { get; private set; }
    public DateTime? DeletedAt { get; private set; }
    public long? DeletedBy { get; private set; }

    // Navigation properties
    private readonly List<TestCase> _testCases = new();
    public IReadOnlyCollection<TestCase> TestCases => _testCases.AsReadOnly();

    private TestSuite() { } // EF Core constructor

    /// <summary>
    /// Name must be non-blank and is stored untrimmed; OrganizationId is not set here.
    /// </summary>
    public static TestSuite Create(
        long projectId,
        string name,
        string? description = null,
        string? tags = null,
        long? testSuiteFolderId = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        return new TestSuite
        {
            ProjectId = projectId,
            Name = name,
            Description = description,
            Tags = tags,
            TestSuiteFolderId = testSuiteFolderId
        };
    }

    /// <summary>
    /// Description and tags are replaced, so null clears them.
    /// </summary>
    public void Update(string name, string? description, string? tags)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        Name = name;
        Description = description;
        Tags = tags;
    }

    public void Delete(long? deletedBy = null)
    {
        IsDeleted = true;
        DeletedAt = DateTime.UtcNow;
        DeletedBy = deletedBy;
    }

    public void SetSortOrder(int sortOrder)
    {
        SortOrder = sortOrder;
    }

    public void MoveToFolder(long? folderId)
    {
        TestSuiteFolderId = folderId;
    }

    /// <summary>
    /// Config JSON is kept only for Custom mode; switching to any other mode discards it.
    /// </summary>
    public void SetAuthOverride(AuthMode mode, string? configJson)
    {
        AuthMode = mode;
        AuthOverrideJson = mode == AuthMode.Custom ? configJson : null;
    }

    /// <summary>
    /// Blank or whitespace JSON is normalised to null, which means a plain suite.
    /// </summary>
    public void SetFixtureScope(string? scopeJson) =>
        FixtureScopeJson = string.IsNullOrWhiteSpace(scopeJson) ? null : scopeJson;

    /// <summary>
    /// Set without checks; passing null removes the pre-run step.
    /// </summary>
    public void SetPreRunSeed(long? seedId) => PreRunSeedId = seedId;

    public void SetPostRunSeed(long? seedId) => PostRunSeedId = seedId;

    public void SetResetSnapshot(long? snapshotId) => ResetSnapshotId = snapshotId;

    internal void AddTestCase(TestCase testCase)
    {
        _testCases.Add(testCase);
    }
}
