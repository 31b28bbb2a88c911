/*
 * Updates a project seed's name, description, pre-run and post-run step sequences, stop-on-error
 * flag and timeout, with an optional optimistic concurrency check. The seed is loaded by public id
 * within the resolved project, and its name is checked for clashes only when it changes. The steps
 * are serialized with SeedHandlerHelpers, then the entity is mutated, saved and mapped to a detail
 * DTO.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Commands.UpdateSeed;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Modules.Testing.Infrastructure.Handlers.Fixtures;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers.Seeds;

public class UpdateSeedCommandHandler : ICommandHandler<UpdateSeedCommand, SeedDetailDto>
{
    private readonly TestingDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDb;

    public UpdateSeedCommandHandler(TestingDbContext dbContext, ProjectsDbContext projectsDb)
    {
        _dbContext = dbContext;
        _projectsDb = projectsDb;
    }

    public async Task<SeedDetailDto> Handle(UpdateSeedCommand request, CancellationToken cancellationToken)
    {
        var projectId = await FixtureHandlerHelpers.ResolveProjectIdAsync(
            _projectsDb, request.OrganizationId, request.ProjectPublicId, cancellationToken);

        // Deleted seeds and seeds of other projects are treated as missing and produce
        // SEED_NOT_FOUND.
        var seed = await _dbContext.Seeds.FirstOrDefaultAsync(
            s => s.PublicId == request.SeedPublicId && s.ProjectId == projectId && !s.IsDeleted, cancellationToken)
            ?? throw new NotFoundException("Seed not found.", "SEED_NOT_FOUND");

        // Ordinal comparison means a rename that changes only case, such as "Seed" to "seed",
        // still runs the lookup. Excluding the seed's own Id keeps it from clashing with its own
        // row.
        if (!string.Equals(seed.Name, request.Name, StringComparison.Ordinal))
        {
            var nameTaken = await _dbContext.Seeds.AnyAsync(
                s => s.ProjectId == projectId && s.Name == request.Name && !s.IsDeleted && s.Id != seed.Id,
                cancellationToken);
            if (nameTaken)
                throw new ConflictException("A seed with this name already exists.", "SEED_NAME_DUPLICATE");
        }

        // Both sequences are serialized before the entity is touched.
        var preSeq = SeedHandlerHelpers.SerializeSteps(request.PreRunSteps);
        var postSeq = SeedHandlerHelpers.SerializeSteps(request.PostRunSteps);

        seed.UpdateMetadata(request.Name, request.Description);
        seed.UpdateSequences(preSeq, postSeq, request.StopOnError, request.TimeoutSeconds);
        seed.SetModified(request.ModifierUserId);

        // EF Core compares a concurrency token's original value in the UPDATE, so substituting the
        // client's expected version makes the save fail if the row changed after the client read
        // it. When the client sends no version, the value loaded above is used instead.
        if (request.ExpectedRowVersion is not null)
            _dbContext.Entry(seed).Property(e => e.RowVersion).OriginalValue = request.ExpectedRowVersion;

        await _dbContext.SaveChangesAsync(cancellationToken);
        return SeedHandlerHelpers.ToDetailDto(seed);
    }
}
