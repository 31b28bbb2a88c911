/*
 * Turns a full version comparison into a lighter result of change flags. It sends the same
 * identifiers to the injected comparison handler, then walks the endpoint and schema changes.
 * Removed entries become reference records built from their source side, and other changes become
 * flags keyed by an id. Versions and summary pass through unchanged.
 */
namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

using MediatR;
using Qualetro.Modules.ApiDesign.Application.Queries.CompareVersions;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.CQRS;

public class CompareVersionsFlagsQueryHandler : IQueryHandler<CompareVersionsFlagsQuery, VersionDiffFlagsDto>
{
    private readonly IRequestHandler<CompareVersionsQuery, VersionDiffResultDto> _compareHandler;

    public CompareVersionsFlagsQueryHandler(
        IRequestHandler<CompareVersionsQuery, VersionDiffResultDto> compareHandler)
    {
        _compareHandler = compareHandler;
    }

    public async Task<VersionDiffFlagsDto> Handle(CompareVersionsFlagsQuery request, CancellationToken cancellationToken)
    {
        // The comparison handler is called directly, not through a mediator, and any exception it
        // throws propagates unchanged.
        var diff = await _compareHandler.Handle(new CompareVersionsQuery(
            request.OrganizationId,
            request.ProjectPublicId,
            request.SpecPublicId,
            request.SourceVersionId,
            request.TargetVersionId,
            request.UserId), cancellationToken);

        var endpointFlags = new List<EntityChangeFlagDto>();
        var removedEndpoints = new List<RemovedEndpointRefDto>();

        foreach (var endpoint in diff.EndpointChanges)
        {
            if (endpoint.ChangeType == DiffChangeType.Removed)
            {
                // A removed endpoint with no source is dropped entirely, producing neither a
                // reference nor a flag.
                if (endpoint.Source is not null)
                    removedEndpoints.Add(new RemovedEndpointRefDto(
                        endpoint.Source.Id, endpoint.Source.Method, endpoint.Source.Path));
                continue;
            }

            // The target id wins when both sides exist: an added endpoint has only a target, and a
            // modified one uses its target id.
            var endpointId = endpoint.Target?.Id ?? endpoint.Source?.Id;
            if (!endpointId.HasValue) continue;

            // Responses without a target, or whose property changes are null or empty, are skipped
            // because a null count fails the comparison.
            var responseFlags = endpoint.ResponseChanges?
                .Where(r => r.Target is not null && r.PropertyChanges?.Count > 0)
                .Select(r => new ResponsePropertyChangeFlagDto(r.Target!.StatusCode, r.PropertyChanges))
                .ToList();
            // An empty response list is sent as null, so consumers test for null rather than
            // emptiness.
            endpointFlags.Add(new EntityChangeFlagDto(
                endpointId.Value,
                endpoint.ChangeType,
                endpoint.RequestBodyChange?.PropertyChanges,
                responseFlags?.Count > 0 ? responseFlags : null));
        }

        var schemaFlags = new List<SchemaChangeFlagDto>();
        var removedSchemas = new List<RemovedSchemaRefDto>();

        foreach (var schema in diff.SchemaChanges)
        {
            if (schema.ChangeType == DiffChangeType.Removed)
            {
                if (schema.Source is not null)
                    removedSchemas.Add(new RemovedSchemaRefDto(schema.Source.Id, schema.Source.Name));
                continue;
            }

            var schemaId = schema.Target?.Id ?? schema.Source?.Id;
            if (!schemaId.HasValue) continue;

            // Unlike responses, a schema's property changes pass through as-is, even if null or
            // empty.
            schemaFlags.Add(new SchemaChangeFlagDto(
                schemaId.Value,
                schema.ChangeType,
                schema.PropertyChanges));
        }

        // All four lists are always non-null, though any of them may be empty.
        return new VersionDiffFlagsDto(
            diff.SourceVersion,
            diff.TargetVersion,
            diff.Summary,
            endpointFlags,
            schemaFlags,
            removedEndpoints,
            removedSchemas);
    }
}
