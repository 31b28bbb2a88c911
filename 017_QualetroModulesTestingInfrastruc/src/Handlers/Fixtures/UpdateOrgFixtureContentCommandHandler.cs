/*
 * Replaces the content of an organization-library fixture and returns its details. The fixture is
 * matched by owner type Organization and the organization id directly, with no project lookup.
 * Content is prepared with no schema and no project, and the warnings it returns are discarded.
 * The update, version add and pruning follow the same two-save order as the project handler, with
 * no RowVersion check.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.Testing.Application.Commands.UpdateOrgFixtureContent;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Domain.Enums;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Modules.Testing.Infrastructure.Services;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers.Fixtures;

public class UpdateOrgFixtureContentCommandHandler : ICommandHandler<UpdateOrgFixtureContentCommand, FixtureDetailDto>
{
    private readonly TestingDbContext _dbContext;
    private readonly IFixtureContentService _contentService;
    private readonly IFixtureSchemaValidator _schemaValidator;
    private readonly IApiDesignModule _apiDesign;

    public UpdateOrgFixtureContentCommandHandler(
        TestingDbContext dbContext,
        IFixtureContentService contentService,
        IFixtureSchemaValidator schemaValidator,
        IApiDesignModule apiDesign)
    {
        _dbContext = dbContext;
        _contentService = contentService;
        _schemaValidator = schemaValidator;
        _apiDesign = apiDesign;
    }

    public async Task<FixtureDetailDto> Handle(UpdateOrgFixtureContentCommand request, CancellationToken cancellationToken)
    {
        var fixture = await _dbContext.Fixtures
            .FirstOrDefaultAsync(f => f.PublicId == request.FixturePublicId && f.OwnerType == FixtureOwnerType.Organization && f.OwnerId == request.OrganizationId && !f.IsDeleted, cancellationToken);

        if (fixture is null)
        {
            throw new NotFoundException("Fixture not found.", "FIXTURE_NOT_FOUND");
        }

        // A null schema public id and a null project id are passed in, and only the parsed JSON is
        // kept from the five results.
        var (contentJson, _, _, _, _) = await FixtureHandlerHelpers.PrepareContentAsync(
            _contentService, _schemaValidator, _apiDesign,
            request.ContentRaw, request.Format, null, null, cancellationToken);

        fixture.UpdateContent(request.ContentRaw, contentJson, request.Format);
        fixture.SetModified(request.ModifierUserId);
        FixtureHandlerHelpers.AddVersion(_dbContext, fixture, request.ModifierUserId);
        // The first save stores the new version before the pruning helper runs. The second save
        // persists whatever that helper leaves tracked.
        await _dbContext.SaveChangesAsync(cancellationToken);
        await FixtureHandlerHelpers.PruneVersionsAsync(_dbContext, fixture.Id, cancellationToken);
        await _dbContext.SaveChangesAsync(cancellationToken);

        // The DTO always reports no linked schema and an empty warning list, whatever schema the
        // fixture holds.
        return FixtureHandlerHelpers.ToDetailDto(fixture, _contentService, null, null, Array.Empty<FixtureValidationError>());
    }
}
