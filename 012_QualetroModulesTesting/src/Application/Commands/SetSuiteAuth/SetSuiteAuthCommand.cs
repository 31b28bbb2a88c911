/*
 * Command that applies an auth override to a test suite and returns the resolved auth.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.Testing.Contracts.Dtos;

namespace Qualetro.Modules.Testing.Application.Commands.SetSuiteAuth;

[RequirePermission("tests:write")]
[RequireProjectAccessVia(ProjectScopedResource.TestSuite, nameof(SuitePublicId), TeamProjectRole.Editor)]
public record SetSuiteAuthCommand(
    long OrganizationId,
    Guid SuitePublicId,
    SetAuthOverrideRequest Override,
    long UserId
) : ICommand<ResolvedAuthDto>;
