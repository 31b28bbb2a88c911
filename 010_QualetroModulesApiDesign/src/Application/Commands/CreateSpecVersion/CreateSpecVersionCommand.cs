/*
 * Carries the inputs for adding a version to an existing spec, answered with a
 * SpecVersionDetailDto.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.CreateSpecVersion;

/// <summary>
/// Omitted optional arguments give no explicit source version, CopyFromLatest true and CreateEmpty
/// false; specs:write and Editor access are required.
/// </summary>
[RequirePermission(new[] { "specs:write" })]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record CreateSpecVersionCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    string VersionNumber,
    string ReleaseNotes,
    long CreatorUserId,
    Guid? CopyFromVersionPublicId = null,
    bool CopyFromLatest = true,
    bool CreateEmpty = false)
    : ICommand<SpecVersionDetailDto>, IProjectScoped;
