/*
 * Requests an export of one test run, identified by its public id within an organization, rendered
 * in the given report format.
 */
using Qualetro.Modules.Testing.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.Testing.Contracts.Dtos;

namespace Qualetro.Modules.Testing.Application.Queries.ExportTestRun;

/// <summary>
/// Callers need the tests:read permission and Viewer access on the project that is resolved from
/// the referenced test run.
/// </summary>
[RequirePermission("tests:read")]
[RequireProjectAccessVia(ProjectScopedResource.TestRun, "TestRunPublicId", TeamProjectRole.Viewer)]
public record ExportTestRunQuery(
    long OrganizationId,
    Guid TestRunPublicId,
    ReportFormat Format) : IQuery<TestRunExportResultDto>;
