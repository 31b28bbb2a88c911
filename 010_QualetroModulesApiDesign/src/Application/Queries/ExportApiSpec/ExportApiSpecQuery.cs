/*
 * Describes a request to export one API specification of a project in a chosen
 * SpecificationFormat, answered with an ExportResultDto.
 */
using MediatR;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.ExportApiSpec;

/// <summary>
/// Requires the specs:read permission and the Viewer role on the project.
/// </summary>
[RequirePermission("specs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record ExportApiSpecQuery(
    Guid ProjectPublicId,
    Guid SpecPublicId,
    SpecificationFormat OutputFormat,
    long UserId)
    : IQuery<ExportResultDto>, IProjectScoped;
