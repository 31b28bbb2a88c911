/*
 * Contract that turns an ApiSpecSnapshot into an API reference index model and into a list of
 * endpoint models.
 */
using Qualetro.Modules.Documentation.Domain.Entities;
using Qualetro.Modules.Documentation.Infrastructure.Portal.Models;

namespace Qualetro.Modules.Documentation.Infrastructure.Portal;

public interface IApiReferenceRenderer
{
    ApiReferenceIndexModel BuildIndex(ApiSpecSnapshot snapshot);

    List<EndpointModel> ExtractEndpoints(ApiSpecSnapshot snapshot);
}
