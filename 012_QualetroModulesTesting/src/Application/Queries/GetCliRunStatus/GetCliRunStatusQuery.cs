/*
 * Immutable query record asking for the CliRunStatusDto of one test run, identified within an
 * organization.
 */
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Queries.GetCliRunStatus;

/// <summary>
/// The string argument must stay equal to the TestRunPublicId property name, so renaming that
/// property means changing this string too.
/// </summary>
[RequireProjectAccessVia(ProjectScopedResource.TestRun, "TestRunPublicId")]
[RequirePermission("tests:read")]
public record GetCliRunStatusQuery(
    long OrganizationId,
    Guid TestRunPublicId) : IQuery<CliRunStatusDto>;
