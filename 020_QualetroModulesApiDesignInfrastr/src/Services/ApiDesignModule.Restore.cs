/*
 * Restores soft-deleted endpoints and schemas through the module facade. Each method reads the
 * deleted row with query filters ignored, passes its specification and version ids to
 * ResolveSpecParentsAsync, and then sends a restore command through MediatR. Both methods return
 * false if the row is not found as deleted or its parents cannot be resolved, and true once the
 * command has been sent.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.RestoreEndpoint;
using Qualetro.Modules.ApiDesign.Application.Commands.RestoreSchema;
using Qualetro.Modules.ApiDesign.Contracts;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

/// <summary>
/// In-process facade over the <c>ApiDesign.Application</c> use cases. Write operations are delegated
/// to MediatR so the existing domain invariants fire as if they were called via HTTP.
/// </summary>
public partial class ApiDesignModule
    : IApiDesignModule,
        IApiDesignLookup,
        IApiDesignSpecMetadata,
        IApiDesignContracts,
        IApiDesignGovernance,
        IApiDesignAiContext,
        IApiDesignAuthoring
{
    public async Task<bool> RestoreEndpointAsync(
        long organizationId,
        long endpointId,
        long userId,
        CancellationToken cancellationToken = default)
    {
        // IgnoreQueryFilters lets the query see soft-deleted rows, and the IsDeleted condition
        // makes a live endpoint yield null. Only the ids the command needs are projected.
        // organizationId is not applied in this query; it goes to ResolveSpecParentsAsync and the
        // command.
        var resolved = await _dbContext.Endpoints.AsNoTracking().IgnoreQueryFilters()
            .Where(e => e.Id == endpointId && e.IsDeleted)
            .Select(e => new { e.PublicId, e.ApiSpecificationId, e.SpecVersionId })
            .FirstOrDefaultAsync(cancellationToken);

        if (resolved is null) return false;

        var parents = await ResolveSpecParentsAsync(
            resolved.ApiSpecificationId, resolved.SpecVersionId, organizationId, cancellationToken);
        // A null result stops the method before any command is sent.
        if (parents is null) return false;

        // The tuple items are passed in the order Item2, Item1, Item3 to fill the command's
        // parameters. An exception from the handler propagates to the caller rather than becoming
        // false.
        await _mediator.Send(new RestoreEndpointCommand(
            organizationId,
            parents.Value.Item2,
            parents.Value.Item1,
            parents.Value.Item3,
            resolved.PublicId,
            userId), cancellationToken);
        return true;
    }

    public async Task<bool> RestoreSchemaAsync(
        long organizationId,
        long schemaId,
        long userId,
        CancellationToken cancellationToken = default)
    {
        // This is the same lookup as for endpoints, run against Schemas.
        var resolved = await _dbContext.Schemas.AsNoTracking().IgnoreQueryFilters()
            .Where(s => s.Id == schemaId && s.IsDeleted)
            .Select(s => new { s.PublicId, s.ApiSpecificationId, s.SpecVersionId })
            .FirstOrDefaultAsync(cancellationToken);

        if (resolved is null) return false;

        var parents = await ResolveSpecParentsAsync(
            resolved.ApiSpecificationId, resolved.SpecVersionId, organizationId, cancellationToken);
        if (parents is null) return false;

        await _mediator.Send(new RestoreSchemaCommand(
            organizationId,
            parents.Value.Item2,
            parents.Value.Item1,
            parents.Value.Item3,
            resolved.PublicId,
            userId), cancellationToken);
        return true;
    }
}
