/*
 * Immutable command record with no result value that identifies one spec version and carries an
 * optional alias string plus a user id.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.SetVersionAlias;

[RequirePermission(Permissions.SpecsWrite)]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record SetVersionAliasCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid VersionPublicId,
    string? Alias,
    long UserId) : ICommand, IProjectScoped;
