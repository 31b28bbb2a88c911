/*
 * Describes a request to export one version of a project's API specification in a chosen format,
 * answered with an ExportResultDto.
 */
using MediatR;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.ExportSpecVersion;

/// <summary>
/// Has the same access attributes as the whole-spec export, and adds VersionPublicId to pick the
/// version.
/// </summary>
[RequirePermission("specs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record ExportSpecVersionQuery(
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid VersionPublicId,
    SpecificationFormat OutputFormat,
    long UserId)
    : IQuery<ExportResultDto>, IProjectScoped;
