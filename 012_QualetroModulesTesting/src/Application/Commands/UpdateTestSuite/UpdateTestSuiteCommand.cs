using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.UpdateTestSuite;

/// <summary>
/// Needs tests:write plus Editor role on the project owning the suite named by TestSuitePublicId;
/// that property name is matched as a string, so renaming the parameter breaks the check. A null
/// ExpectedRowVersion skips the concurrency check.
/// </summary>
[RequirePermission("tests:write")]
[RequireProjectAccessVia(ProjectScopedResource.TestSuite, "TestSuitePublicId", TeamProjectRole.Editor)]
public record UpdateTestSuiteCommand(
    long OrganizationId,
    Guid TestSuitePublicId,
    string Name,
    string Description,
    string[] Tags,
    long ModifierUserId,
    byte[]? ExpectedRowVersion = null,
    // null      → unchanged
    // "{}"      → clear the scope
    // "{...}"   → replace the scope with this JSON
    string? FixtureScopeJson = null,
    // PublicIds for the seed / snapshot references. The bool
    // ..._IdSet flags let callers distinguish "leave unchanged" from
    // "explicitly clear" without resorting to a sentinel Guid.
    Guid? PreRunSeedPublicId = null,
    bool PreRunSeedIdSet = false,
    Guid? PostRunSeedPublicId = null,
    bool PostRunSeedIdSet = false,
    Guid? ResetSnapshotPublicId = null,
    bool ResetSnapshotIdSet = false) : ICommand<TestSuiteDetailDto>;
