/*
 * Carries the new name, optional description and tags of an organization's fixture, and the
 * modifying user, answered with the fixture's details.
 */
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.UpdateOrgFixtureMetadata;

/// <summary>
/// Only an organization-level permission is checked here; no project-scoped access attribute is
/// applied.
/// </summary>
[RequirePermission("org:manage-governance")]
public record UpdateOrgFixtureMetadataCommand(
    long OrganizationId,
    Guid FixturePublicId,
    string Name,
    string? Description,
    string? Tags,
    long ModifierUserId) : ICommand<FixtureDetailDto>;
