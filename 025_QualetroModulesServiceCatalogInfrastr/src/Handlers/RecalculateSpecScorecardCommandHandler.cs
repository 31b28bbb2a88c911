using Qualetro.Modules.ServiceCatalog.Application.Commands.RecalculateSpecScorecard;
using Qualetro.Modules.ServiceCatalog.Infrastructure.Services;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ServiceCatalog.Infrastructure.Handlers;

public class RecalculateSpecScorecardCommandHandler(ServiceCatalogModule module, ScorecardService scorecards)
    : ICommandHandler<RecalculateSpecScorecardCommand>
{
    public async Task Handle(RecalculateSpecScorecardCommand request, CancellationToken cancellationToken)
    {
        var spec = await module.GetSpecAsync(request.OrganizationId, request.SpecPublicId, cancellationToken);
        await scorecards.RecalculateAsync(request.OrganizationId, spec, cancellationToken);
    }
}
