/*
 * Handles the rollback-of-environment-pin command by passing its organization, project, spec and
 * environment identifiers straight to the promotion service's rollback. It adds the manual pin
 * source, the acting user and a demand that the freeze permission be enforced, and returns the
 * service's promotion result unchanged.
 */
using MediatR;
using Qualetro.Modules.ApiDesign.Application.Commands.RollbackEnvironmentPin;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Infrastructure.Services;
using ICommandHandler = Qualetro.Shared.CQRS.ICommandHandler<
    Qualetro.Modules.ApiDesign.Application.Commands.RollbackEnvironmentPin.RollbackEnvironmentPinCommand,
    Qualetro.Modules.ApiDesign.Contracts.Dtos.PromotionResultDto>;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class RollbackEnvironmentPinCommandHandler : ICommandHandler
{
    private readonly ISpecPromotionService _promotionService;

    public RollbackEnvironmentPinCommandHandler(ISpecPromotionService promotionService)
        => _promotionService = promotionService;

    /// <summary>
    /// Rollback always goes through the freeze permission check and is always recorded as a manual
    /// pin, whoever issues the command.
    /// </summary>
    public Task<PromotionResultDto> Handle(RollbackEnvironmentPinCommand request, CancellationToken cancellationToken)
        => _promotionService.RollbackAsync(
            request.OrganizationId,
            request.ProjectPublicId,
            request.SpecPublicId,
            request.EnvironmentPublicId,
            source: PinSource.Manual,
            actorUserId: request.ActorUserId,
            enforceFreezePermission: true,
            cancellationToken: cancellationToken);
}
