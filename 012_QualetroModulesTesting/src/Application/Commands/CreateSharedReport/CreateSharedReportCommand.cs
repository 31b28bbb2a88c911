using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.CreateSharedReport;

/// <summary>
/// The project to check is found through TestRunPublicId, so the run must exist and belong to a
/// project. Member is enough, and the link is meant to stop working ExpiresInHours after it is
/// made.
/// </summary>
[RequirePermission("tests:write")]
/// <summary>
/// Authorizes against the run's parent Project — the run is the resource, but
/// `Project` is the allowlist vocabulary — Member (not Admin) so junior QA can
/// share run links.
/// </summary>
[RequireProjectAccessVia(ProjectScopedResource.TestRun, nameof(TestRunPublicId), TeamProjectRole.Editor)]
public record CreateSharedReportCommand(
    long OrganizationId,
    Guid TestRunPublicId,
    SharedReportAccessLevel AccessLevel,
    int ExpiresInHours,
    long CreatorUserId) : ICommand<SharedReportDto>;
