/*
 * Immutable command record with no result value that identifies one spec version through four
 * identifiers and carries a nullable sunset timestamp and a user id.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.SetSunsetAt;

[RequirePermission(Permissions.SpecsWrite)]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record SetSunsetAtCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid VersionPublicId,
    DateTime? SunsetAt,
    long UserId) : ICommand, IProjectScoped;
