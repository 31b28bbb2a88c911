/*
 * Carries organization and document public ids with DeleterUserId under org:manage-settings;
 * unlike the other commands here it declares ICommand<Unit>, using MediatR's empty result type.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using MediatR;

namespace Qualetro.Modules.Identity.Application.Commands.DeleteOrganizationDoc;

[RequirePermission(new[] { "org:manage-settings" })]
public record DeleteOrganizationDocCommand(
    Guid OrganizationPublicId,
    Guid DocPublicId,
    long DeleterUserId) : ICommand<Unit>;
