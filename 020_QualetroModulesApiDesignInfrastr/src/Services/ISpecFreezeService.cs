/*
 * Freezing a specification version toward a publish target is split into two calls: FreezeAsync
 * returns a string, and RunPostFreezeSideEffectsAsync takes the same spec, version, project,
 * organization, target and actor.
 */
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

public interface ISpecFreezeService
{
    /// <summary>
    /// impactAcknowledged is passed only to this call, not to the side-effect step.
    /// </summary>
    Task<string> FreezeAsync(
        ApiSpecification spec,
        SpecVersion version,
        long projectId,
        Guid projectPublicId,
        long organizationId,
        PublishTarget publishTarget,
        long? actorUserId,
        bool impactAcknowledged,
        CancellationToken cancellationToken = default);

    Task RunPostFreezeSideEffectsAsync(
        ApiSpecification spec,
        SpecVersion version,
        Guid projectPublicId,
        long projectId,
        long organizationId,
        PublishTarget publishTarget,
        long? actorUserId,
        CancellationToken cancellationToken = default);
}
