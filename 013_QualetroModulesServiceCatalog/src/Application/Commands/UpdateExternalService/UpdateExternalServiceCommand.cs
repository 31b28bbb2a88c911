/*
 * Command record holding the new field values for one external service, located by its public id
 * within an organization and answered with an ExternalServiceDto.
 */
using Qualetro.Modules.ServiceCatalog.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ServiceCatalog.Application.Commands.UpdateExternalService;

/// <summary>
/// Only catalog write permission gates it, with no project role check; Name is the only text field
/// not marked nullable.
/// </summary>
[RequirePermission("catalog:write")]
public record UpdateExternalServiceCommand(
    long OrganizationId,
    Guid ExternalServicePublicId,
    string Name,
    string? BaseUrl,
    string? LogoUrl,
    string? Description,
    string? DocsUrl,
    long ModifierUserId) : ICommand<ExternalServiceDto>;
