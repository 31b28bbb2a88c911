/*
 * Contract that projects a documentation and one of its versions into a PortalContentReadDto, with
 * a flag marking the default version. It also builds theme CSS text for a documentation.
 */
using Qualetro.Modules.Documentation.Application.Queries.GetPortalContentRead;
using Qualetro.Modules.Documentation.Domain.Entities;

namespace Qualetro.Modules.Documentation.Infrastructure.Portal;

public interface IPortalContentProjector
{
    Task<PortalContentReadDto> ProjectAsync(
        Domain.Entities.Documentation documentation,
        DocVersion version,
        bool isDefaultVersion,
        CancellationToken cancellationToken);

    string BuildThemeCss(Domain.Entities.Documentation documentation);
}
