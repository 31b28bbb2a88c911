/*
 * Compares a spec's target version with an optional source version, all located by public ids, and
 * returns a VersionComparisonResultDto.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

public interface ISpecChangeClassifier
{
    Task<VersionComparisonResultDto> ClassifyAsync(
        long organizationId,
        Guid projectPublicId,
        Guid specPublicId,
        Guid? sourceVersionPublicId,
        Guid targetVersionPublicId,
        long actorUserId,
        CancellationToken cancellationToken = default);
}
