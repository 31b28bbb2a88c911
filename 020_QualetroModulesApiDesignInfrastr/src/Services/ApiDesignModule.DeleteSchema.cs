/*
 * Deletes a schema by its numeric id by reading its public id and parent ids, resolving those
 * parents for the organization, then sending a delete command through the mediator. It returns
 * false when either lookup finds nothing.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.DeleteSchema;
using Qualetro.Modules.ApiDesign.Contracts;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

public partial class ApiDesignModule
    : IApiDesignModule, IApiDesignLookup, IApiDesignSpecMetadata, IApiDesignContracts, IApiDesignGovernance, IApiDesignAiContext, IApiDesignAuthoring
{
    public async Task<bool> DeleteSchemaAsync(long schemaId, long organizationId, long userId, CancellationToken cancellationToken = default)
    {
        // Soft-deleted rows are skipped, and only the three needed ids are read, without change
        // tracking.
        var resolved = await (from s in _dbContext.Schemas.AsNoTracking()
                              where s.Id == schemaId && !s.IsDeleted
                              select new { s.PublicId, s.ApiSpecificationId, s.SpecVersionId })
                              .FirstOrDefaultAsync(cancellationToken);
        if (resolved == null) return false;

        var parents = await ResolveSpecParentsAsync(resolved.ApiSpecificationId, resolved.SpecVersionId, organizationId, cancellationToken);
        // A null parent lookup also returns false, so no command is sent.
        if (parents == null) return false;

        // The tuple items go in order second, first, third, and the schema is passed by its public
        // id, not schemaId.
        var command = new DeleteSchemaCommand(organizationId, parents.Value.Item2, parents.Value.Item1, parents.Value.Item3, resolved.PublicId, userId);
        await _mediator.Send(command, cancellationToken);
        // True only means Send completed, because any exception from it propagates instead of
        // yielding false.
        return true;
    }
}
