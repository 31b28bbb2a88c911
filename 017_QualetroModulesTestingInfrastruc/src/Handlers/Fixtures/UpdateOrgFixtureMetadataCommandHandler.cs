/*
 * Updates the name, description and tags of an organization-library fixture and returns its
 * details. The fixture is found by owner type Organization and organization id. A changed name is
 * checked against the other live fixtures in the same library, and the fixture is saved once with
 * no RowVersion check.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Testing.Application.Commands.UpdateOrgFixtureMetadata;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Domain.Enums;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Modules.Testing.Infrastructure.Services;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers.Fixtures;

public class UpdateOrgFixtureMetadataCommandHandler : ICommandHandler<UpdateOrgFixtureMetadataCommand, FixtureDetailDto>
{
    private readonly TestingDbContext _dbContext;
    private readonly IFixtureContentService _contentService;

    public UpdateOrgFixtureMetadataCommandHandler(
        TestingDbContext dbContext,
        IFixtureContentService contentService)
    {
        _dbContext = dbContext;
        _contentService = contentService;
    }

    public async Task<FixtureDetailDto> Handle(UpdateOrgFixtureMetadataCommand request, CancellationToken cancellationToken)
    {
        var fixture = await _dbContext.Fixtures
            .FirstOrDefaultAsync(f => f.PublicId == request.FixturePublicId && f.OwnerType == FixtureOwnerType.Organization && f.OwnerId == request.OrganizationId && !f.IsDeleted, cancellationToken);

        if (fixture is null)
        {
            throw new NotFoundException("Fixture not found.", "FIXTURE_NOT_FOUND");
        }

        // Ordinal inequality triggers the query even for a case-only rename. The fixture's own id
        // is excluded, so it never conflicts with itself.
        if (!string.Equals(fixture.Name, request.Name, StringComparison.Ordinal))
        {
            var exists = await _dbContext.Fixtures
                .AnyAsync(f => f.OwnerType == FixtureOwnerType.Organization && f.OwnerId == request.OrganizationId && f.Name == request.Name && !f.IsDeleted && f.Id != fixture.Id, cancellationToken);
            if (exists)
            {
                throw new ConflictException("A fixture with this name already exists in the organization library.", "FIXTURE_NAME_DUPLICATE");
            }
        }

        // The fixture's current LinkedSchemaId and SchemaJson are passed back in, so this command
        // leaves the schema link as it was.
        fixture.UpdateMetadata(request.Name, request.Description, request.Tags, fixture.LinkedSchemaId, fixture.SchemaJson);
        fixture.SetModified(request.ModifierUserId);
        await _dbContext.SaveChangesAsync(cancellationToken);

        // The response carries null schema fields and no warnings, even when a schema is linked.
        return FixtureHandlerHelpers.ToDetailDto(fixture, _contentService, null, null, Array.Empty<FixtureValidationError>());
    }
}
