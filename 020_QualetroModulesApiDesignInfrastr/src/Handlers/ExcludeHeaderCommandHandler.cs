/*
 * Records that a header inherited from a policy should be left off one API response, after
 * checking that the project, specification, response and header component belong together. The
 * project id comes from its public id and organization. The spec must sit in that project, and the
 * response and header component must sit in that spec; a failed lookup throws a not-found error.
 * Duplicate exclusions and headers the resolver does not report as inherited are rejected. The
 * exclusion is then saved and the resolver's cache for the spec is cleared.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.ExcludeHeader;
using Qualetro.Modules.ApiDesign.Application.Services;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class ExcludeHeaderCommandHandler(
    ApiDesignDbContext dbContext,
    ProjectsDbContext projectsDbContext,
    IHeaderPolicyResolver resolver)
    : ICommandHandler<ExcludeHeaderCommand, HeaderExclusionDto>
{
    public async Task<HeaderExclusionDto> Handle(
        ExcludeHeaderCommand request,
        CancellationToken cancellationToken)
    {
        var projectId = await projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId,
            request.OrganizationId,
            cancellationToken);

        var spec = await dbContext.ApiSpecifications
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        // Only the filter named Branch is lifted, so responses are found whatever that filter
        // would hide; soft-deleted rows are still excluded by the explicit IsDeleted check.
        var response = await dbContext.EndpointResponses
            .IgnoreQueryFilters(["Branch"])
            .Include(r => r.ResponseHeaders)
            .Where(r => r.PublicId == request.ResponsePublicId && !r.IsDeleted)
            .Where(r => dbContext.Endpoints.Any(e => e.Id == r.EndpointId && e.ApiSpecificationId == spec.Id))
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Response not found.", "RESPONSE_NOT_FOUND");

        var headerComponent = await dbContext.HeaderComponents
            .Where(h => h.PublicId == request.HeaderComponentPublicId
                && h.ApiSpecificationId == spec.Id
                && !h.IsDeleted)
            .Select(h => new { h.Id, h.PublicId, h.Name })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Header component not found.", "HEADER_COMPONENT_NOT_FOUND");

        // Check for existing exclusion
        var existingExclusion = await dbContext.ResponseHeaderExclusions
            .AnyAsync(e => e.EndpointResponseId == response.Id
                && e.HeaderComponentId == headerComponent.Id, cancellationToken);

        if (existingExclusion)
            throw new ConflictException("This header is already excluded from this response.", "EXCLUSION_EXISTS");

        // Verify the header is actually inherited from a policy
        var resolved = await resolver.ResolveHeadersForResponseAsync(
            spec.Id, response.Id, response.StatusCode, cancellationToken);

        // The header must match by public id and have origin exactly "inherited"; any other origin
        // leads to a validation error.
        var wasInherited = resolved.Any(h =>
            h.HeaderComponentPublicId == headerComponent.PublicId && h.Origin == "inherited");

        if (!wasInherited)
            throw new ValidationException("Cannot exclude a header that is not inherited from a policy.", "HEADER_NOT_INHERITED");

        // Create the exclusion
        var exclusion = ResponseHeaderExclusion.Create(
            response.Id,
            null, // ResponseVariantId
            headerComponent.Id,
            request.Reason);

        dbContext.ResponseHeaderExclusions.Add(exclusion);
        await dbContext.SaveChangesAsync(cancellationToken);

        // Runs only after a successful save, so cached headers resolved before the exclusion are
        // not served again for this spec.
        resolver.InvalidateCache(spec.Id);
        return new HeaderExclusionDto(exclusion.PublicId, headerComponent.PublicId, headerComponent.Name, exclusion.Reason);
    }
}
