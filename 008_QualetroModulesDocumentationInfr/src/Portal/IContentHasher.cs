/*
 * Contract that produces comparable hash strings for a doc page, an API snapshot and a whole
 * documentation.
 */
using Qualetro.Modules.Documentation.Domain.Entities;

namespace Qualetro.Modules.Documentation.Infrastructure.Portal;

public interface IContentHasher
{
    string ComputePageHash(DocPage page);
    string ComputeApiSnapshotHash(ApiSpecSnapshot snapshot);
    string ComputeGlobalHash(Domain.Entities.Documentation documentation);
}
