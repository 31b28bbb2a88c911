using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.DeleteOrgFixture;

/// <summary>
/// Deletes an organization fixture. Requires <c>org:manage-governance</c> permission.
/// </summary>
[RequirePermission("org:manage-governance")]
public record DeleteOrgFixtureCommand(
    long OrganizationId,
    Guid FixturePublicId,
    long DeleterUserId) : ICommand;
