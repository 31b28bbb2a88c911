/*
 * PromoteAsync takes a single SpecPromotionRequest, while RollbackAsync names the spec and
 * environment by public ids plus a PinSource; both return a PromotionResultDto and accept a
 * cancellation token.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

public interface ISpecPromotionService
{
    Task<PromotionResultDto> PromoteAsync(
        SpecPromotionRequest request,
        CancellationToken cancellationToken = default);

    Task<PromotionResultDto> RollbackAsync(
        long organizationId,
        Guid projectPublicId,
        Guid specPublicId,
        Guid environmentPublicId,
        PinSource source,
        long? actorUserId,
        bool enforceFreezePermission = true,
        CancellationToken cancellationToken = default);
}
