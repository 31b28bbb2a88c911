using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using System;
using System.Collections.Generic;

namespace Qualetro.Modules.Testing.Application.Commands.ReorderResponseExtractions;

/// <summary>
///     Command to reorder the response-extraction rules of a test case
///     (drag-and-drop).
/// </summary>
[RequirePermission("tests:write")]
[RequireProjectAccessVia(ProjectScopedResource.TestCase, "TestCasePublicId", TeamProjectRole.Editor)]
public record ReorderResponseExtractionsCommand(
    long OrganizationId,
    Guid TestCasePublicId,
    IReadOnlyList<Guid> ExtractionIds,
    long UserId) : ICommand;
