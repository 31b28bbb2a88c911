/*
 * Immutable record carrying the input for a new organization-level shared response; sending it
 * yields a SharedResponseDetailDto.
 */
using MediatR;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.CreateOrgSharedResponse;

/// <summary>
/// Same governance permission tag as the shared schema command.
/// </summary>
[RequirePermission("org:manage-governance")]
public record CreateOrgSharedResponseCommand(
    long OrganizationId, string Name, string? Description, string ContentType,
    string? SchemaJson, string? Headers, string? Example, long CreatorUserId)
    : ICommand<SharedResponseDetailDto>;
