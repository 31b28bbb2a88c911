using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using System;
using System.Collections.Generic;

namespace Qualetro.Modules.Testing.Application.Commands.ReorderTestCases;

/// <summary>
///     Command to reorder test cases within a test suite using drag and drop.
/// </summary>
[RequirePermission("tests:write")]
[RequireProjectAccessVia(ProjectScopedResource.TestSuite, "TestSuitePublicId", TeamProjectRole.Editor)]
public record ReorderTestCasesCommand(
    long OrganizationId,
    Guid TestSuitePublicId,
    IReadOnlyList<Guid> TestCaseIds,
    long ModifierUserId) : ICommand;
