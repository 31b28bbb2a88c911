/*
 * Loads a single fixture owned by an organization, looked up by its public id, and maps it to a
 * detail DTO through the shared fixture helper. No project is resolved here, because the
 * organization id is compared directly with the fixture's owner id.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Testing.Application.Queries.GetOrgFixtureById;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Enums;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Modules.Testing.Infrastructure.Services;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers.Fixtures;

public class GetOrgFixtureByIdQueryHandler : IQueryHandler<GetOrgFixtureByIdQuery, FixtureDetailDto>
{
    private readonly TestingDbContext _dbContext;
    private readonly IFixtureContentService _contentService;

    public GetOrgFixtureByIdQueryHandler(TestingDbContext dbContext, IFixtureContentService contentService)
    {
        _dbContext = dbContext;
        _contentService = contentService;
    }

    public async Task<FixtureDetailDto> Handle(GetOrgFixtureByIdQuery request, CancellationToken cancellationToken)
    {
        // A missing fixture, a soft-deleted one, a project-owned one or one from another
        // organization all give the same NotFound.
        var fixture = await _dbContext.Fixtures.AsNoTracking()
            .Where(f => f.PublicId == request.FixturePublicId && f.OwnerType == FixtureOwnerType.Organization && f.OwnerId == request.OrganizationId && !f.IsDeleted)
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Fixture not found.", "FIXTURE_NOT_FOUND");

        // The content service goes to the mapper with two null arguments and an empty
        // validation-error list, so no errors are reported for this read.
        return FixtureHandlerHelpers.ToDetailDto(fixture, _contentService, null, null, Array.Empty<FixtureValidationError>());
    }
}
