/*
 * Record describing one detected change to an artifact; EndpointPath and EndpointMethod may be
 * null.
 */
using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record ArtifactSyncReviewDto(
    Guid Id,
    ArtifactSurface Surface,
    Guid ArtifactId,
    string ArtifactName,
    string ChangeKind,
    string Description,
    string? EndpointPath,
    string? EndpointMethod,
    DateTime DetectedAt);
