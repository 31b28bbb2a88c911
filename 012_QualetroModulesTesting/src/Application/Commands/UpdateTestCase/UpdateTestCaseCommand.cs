using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.UpdateTestCase;

/// <summary>
/// Updates the test's display name.
///
/// Project access is resolved from the test case identified by
/// <c>TestCasePublicId</c>.
///
/// <para>
/// Optional optimistic-concurrency, fixture-scope and capture-to-fixture
/// values. Callers that omit them leave these settings unchanged.
/// </para>
/// </summary>
[RequirePermission("tests:write")]
[RequireProjectAccessVia(ProjectScopedResource.TestCase, idProperty: "TestCasePublicId", TeamProjectRole.Editor)]
public record UpdateTestCaseCommand(
    long OrganizationId,
    Guid TestCasePublicId,
    string Name,
    long ModifierUserId,
    byte[]? ExpectedRowVersion = null,
    string? FixtureScopeJson = null,
    string? CaptureToFixtureName = null) : ICommand<TestCaseDetailDto>;
