/*
 * Message for assigning tag lists to several endpoints of one spec version; it uses the
 * non-generic ICommand, unlike the bulk delete and move commands.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using MediatR;

namespace Qualetro.Modules.ApiDesign.Application.Commands.BulkSetEndpointTags;

/// <summary>
/// Unlike the other bulk commands, it also names a VersionPublicId.
/// </summary>
[RequirePermission("specs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record BulkSetEndpointTagsCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid VersionPublicId,
    EndpointTagSet[] Items,
    long ModifierUserId) : ICommand, IProjectScoped;

/// <summary>
/// Each entry pairs one endpoint's public id with the tag strings to set for it.
/// </summary>
public record EndpointTagSet(Guid EndpointPublicId, string[] Tags);
