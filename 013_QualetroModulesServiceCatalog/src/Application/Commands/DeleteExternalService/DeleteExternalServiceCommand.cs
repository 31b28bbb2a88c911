using MediatR;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ServiceCatalog.Application.Commands.DeleteExternalService;

/// <summary>
/// Hard-deletes an ExternalService row.
/// </summary>
[RequirePermission("catalog:write")]
public record DeleteExternalServiceCommand(
    long OrganizationId,
    Guid ExternalServicePublicId,
    long DeleterUserId
) : ICommand<MediatR.Unit>;
