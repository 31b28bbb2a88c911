/*
 * Lists the endpoints of an API specification for linking, each with the version number it belongs
 * to. All data comes through the API design module. The spec public ID is resolved first, and a
 * missing spec raises not-found. A version ID may be resolved to narrow the endpoint fetch. The
 * distinct version IDs on the returned endpoints are then loaded in one batch call to fill in
 * version numbers.
 */
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.Testing.Application.Queries.GetSpecEndpointsForLinking;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class GetSpecEndpointsForLinkingQueryHandler
    : IQueryHandler<GetSpecEndpointsForLinkingQuery, IReadOnlyList<SpecEndpointLinkDto>>
{
    private readonly IApiDesignModule _apiDesignModule;

    public GetSpecEndpointsForLinkingQueryHandler(IApiDesignModule apiDesignModule)
    {
        _apiDesignModule = apiDesignModule;
    }

    public async Task<IReadOnlyList<SpecEndpointLinkDto>> Handle(
        GetSpecEndpointsForLinkingQuery request,
        CancellationToken cancellationToken)
    {
        // Resolve spec public ID → internal ID via IApiDesignLookup
        var specId = await _apiDesignModule.GetSpecIdByPublicIdAsync(request.SpecPublicId, cancellationToken);
        if (specId is null)
        {
            throw new NotFoundException("API specification not found.", "SPEC_NOT_FOUND");
        }

        // Optionally resolve version ID
        long? versionId = null;
        // A version public ID that does not resolve raises no error. versionId then stays null,
        // the same value passed when no version was requested.
        if (request.VersionPublicId is not null)
        {
            versionId = await _apiDesignModule.GetSpecVersionIdByPublicIdAsync(
                request.VersionPublicId.Value, cancellationToken);
        }

        // Fetch endpoints via IApiDesignContracts
        var endpoints = await _apiDesignModule.GetEndpointsBySpecAsync(
            specId.Value, versionId, cancellationToken);

        // Collect distinct SpecVersionIds from the returned endpoints
        var distinctVersionIds = endpoints
            .Where(e => e.SpecVersionId is not null)
            .Select(e => e.SpecVersionId!.Value)
            .Distinct()
            .ToList();

        // Batch-load version metadata via IApiDesignSpecMetadata
        var versionMap = distinctVersionIds.Count > 0
            ? await _apiDesignModule.GetSpecVersionsByIdsAsync(distinctVersionIds, cancellationToken)
            : new Dictionary<long, Qualetro.Modules.ApiDesign.Contracts.Dtos.SpecVersionDto>();

        // Map to DTOs, resolving VersionNumber from the version map
        return endpoints.Select(e =>
        {
            // When no endpoint carried a version ID, the map is an empty dictionary built without
            // calling the module, so every lookup here misses.
            string? versionNumber = null;
            // Endpoints without a version, or whose version is absent from the batch result, keep
            // a null versionNumber. For example, version IDs 5, 5 and null cause one lookup of
            // [5], and the null one maps with no number.
            if (e.SpecVersionId is not null &&
                versionMap.TryGetValue(e.SpecVersionId.Value, out var sv))
            {
                versionNumber = sv.VersionNumber;
            }

            return new SpecEndpointLinkDto(
                e.PublicId,
                e.Path,
                e.Method,
                versionNumber);
        }).ToList();
    }
}
