/*
 * Updates a schema's name, type or description by reading its stored values, resolving its parent
 * identifiers and sending an UpdateSchemaCommand through MediatR. A null argument keeps the stored
 * value. The method returns false without sending anything when the schema or its parents cannot
 * be found.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.UpdateSchema;
using Qualetro.Modules.ApiDesign.Contracts;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

public partial class ApiDesignModule : IApiDesignModule, IApiDesignLookup, IApiDesignSpecMetadata,
    IApiDesignContracts, IApiDesignGovernance, IApiDesignAiContext, IApiDesignAuthoring
{
    public async Task<bool> UpdateSchemaAsync(
        long schemaId,
        string? name, string? schemaType, string? description, long organizationId, long userId,
        CancellationToken cancellationToken = default)
    {
        // Only the fields the command needs are read, without tracking. Soft-deleted schemas count
        // as missing. The RowVersion read here is passed into the command unchanged.
        var schema = await _dbContext.Schemas
            .AsNoTracking()
            .Where(s => s.Id == schemaId && !s.IsDeleted)
            .Select(s => new
            {
                s.PublicId, s.ApiSpecificationId, s.SpecVersionId, s.Name,
                s.Description, s.JsonSchema, s.RowVersion
            })
            .FirstOrDefaultAsync(cancellationToken);
        if (schema is null) return false;

        var parents = await ResolveSpecParentsAsync(
            schema.ApiSpecificationId, schema.SpecVersionId, organizationId, cancellationToken);
        // A null parent lookup also yields false, so the caller cannot tell it apart from a
        // missing schema.
        if (parents is null) return false;

        // A null name falls back to the stored one, so passing null with stored "Orders" keeps
        // "Orders". The JSON schema argument comes from ApplySchemaType, which combines the stored
        // JSON with the requested type.
        var command = new UpdateSchemaCommand(
            organizationId,
            parents.Value.Item2,
            parents.Value.Item1,
            parents.Value.Item3,
            schema.PublicId,
            name ?? schema.Name,
            ApplySchemaType(schema.JsonSchema, schemaType),
            description ?? schema.Description,
            userId,
            schema.RowVersion);

        // True is returned only after the send completes, and exceptions from the handler reach
        // the caller.
        await _mediator.Send(command, cancellationToken);
        return true;
    }
}
