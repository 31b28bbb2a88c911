using System;
using System.Collections.Generic;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.BulkDeleteTestRuns;

/// <summary>
/// Hard-delete multiple test runs in one call.
/// Returns the number of test runs deleted.
/// </summary>
[RequirePermission("tests:write")]
public record BulkDeleteTestRunsCommand(
    long OrganizationId,
    IReadOnlyList<Guid> TestRunPublicIds,
    long UserId) : ICommand<int>;
