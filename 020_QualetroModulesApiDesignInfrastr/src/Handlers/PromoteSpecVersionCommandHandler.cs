/*
 * Turns spec-version promotion commands into a SpecPromotionRequest and hands it to
 * ISpecPromotionService, which does all the work. There are two handlers, one for
 * PromoteSpecVersionCommand and one for PromoteSpecVersionSystemCommand. Both copy the same fields
 * unchanged and return the service's task directly. The only difference is the
 * EnforceFreezePermission flag, which is true for the first and false for the system variant.
 */
using MediatR;
using Qualetro.Modules.ApiDesign.Application.Commands.PromoteSpecVersion;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Infrastructure.Services;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class PromoteSpecVersionCommandHandler
    : ICommandHandler<PromoteSpecVersionCommand, PromotionResultDto>
{
    private readonly ISpecPromotionService _promotionService;

    public PromoteSpecVersionCommandHandler(ISpecPromotionService promotionService)
    {
        _promotionService = promotionService;
    }

    public Task<PromotionResultDto> Handle(
        PromoteSpecVersionCommand request, CancellationToken cancellationToken)
    {
        // Awaits nothing here, so exceptions and cancellation from PromoteAsync reach the caller
        // as they are. EnforceFreezePermission is fixed to true rather than taken from the
        // command.
        return _promotionService.PromoteAsync(new SpecPromotionRequest(
            OrganizationId: request.OrganizationId,
            ProjectPublicId: request.ProjectPublicId,
            SpecPublicId: request.SpecPublicId,
            VersionPublicId: request.VersionPublicId,
            EnvironmentPublicId: request.EnvironmentPublicId,
            Source: request.Source,
            ActorUserId: request.ActorUserId,
            PublishTarget: request.PublishTarget,
            ImpactAcknowledged: request.ImpactAcknowledged,
            EnforceFreezePermission: true), cancellationToken);
    }
}

/// <summary>
/// Shares its body with the handler above except for the freeze-permission flag, so any new request
/// field has to be mapped in both.
/// </summary>
public class PromoteSpecVersionSystemCommandHandler
    : ICommandHandler<PromoteSpecVersionSystemCommand, PromotionResultDto>
{
    private readonly ISpecPromotionService _promotionService;

    public PromoteSpecVersionSystemCommandHandler(ISpecPromotionService promotionService)
    {
        _promotionService = promotionService;
    }

    public Task<PromotionResultDto> Handle(
        PromoteSpecVersionSystemCommand request, CancellationToken cancellationToken)
    {
        // The mapping is the same as the other handler, but EnforceFreezePermission is false.
        return _promotionService.PromoteAsync(new SpecPromotionRequest(
            OrganizationId: request.OrganizationId,
            ProjectPublicId: request.ProjectPublicId,
            SpecPublicId: request.SpecPublicId,
            VersionPublicId: request.VersionPublicId,
            EnvironmentPublicId: request.EnvironmentPublicId,
            Source: request.Source,
            ActorUserId: request.ActorUserId,
            PublishTarget: request.PublishTarget,
            ImpactAcknowledged: request.ImpactAcknowledged,
            EnforceFreezePermission: false), cancellationToken);
    }
}
