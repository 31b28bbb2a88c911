/*
 * Creates or updates the per-project testing settings, here the schema null mode. Handle resolves
 * the project's internal id through the projects module's context, limited to the caller's
 * organization, and validates the requested mode. It then loads the settings row or creates a
 * default one, applies the mode and saves in one call. The mode is returned in camel case.
 */
using System.Text.Json;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Commands.UpdateTestingSettings;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Domain.Enums;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class UpdateTestingSettingsCommandHandler
    : ICommandHandler<UpdateTestingSettingsCommand, TestingSettingsDto>
{
    private readonly TestingDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public UpdateTestingSettingsCommandHandler(TestingDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<TestingSettingsDto> Handle(
        UpdateTestingSettingsCommand request,
        CancellationToken cancellationToken)
    {
        // Resolve project internal ID from public ID
        var project = await _projectsDbContext.Projects
            .AsNoTracking()
            .FirstOrDefaultAsync(
                p => p.PublicId == request.ProjectPublicId
                    && p.OrganizationId == request.OrganizationId,
                cancellationToken);

        // Because the lookup also matches on organization, a project id from another organization
        // gets the same not-found result as a missing one.
        if (project is null)
        {
            throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");
        }

        // Parsing ignores case, so a value that differs from a member name only in letter case is
        // accepted. Anything else is rejected before the settings table is touched.
        if (!Enum.TryParse<SchemaNullMode>(
            request.SchemaNullMode, ignoreCase: true, out var mode))
        {
            throw new ValidationException(
                $"Invalid schema null mode '{request.SchemaNullMode}'. " +
                $"Allowed: strict, allowNulls.",
                "INVALID_SCHEMA_NULL_MODE");
        }

        var settings = await _dbContext.TestingSettings
            .FirstOrDefaultAsync(s => s.ProjectId == project.Id, cancellationToken);

        // When no row exists yet, a default is created, stamped as created and added, so the
        // SaveChangesAsync below inserts it; otherwise the tracked row is updated.
        if (settings is null)
        {
            settings = TestingSettings.CreateDefault(project.Id);
            settings.SetCreated(request.ModifierUserId);
            _dbContext.TestingSettings.Add(settings);
        }

        settings.Update(mode);
        settings.SetModified(request.ModifierUserId);

        // Only the testing context is saved; the project was read untracked from the other
        // context.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // ConvertName lower-cases the leading character, so a member named AllowNulls is returned
        // as 'allowNulls', the spelling used in the validation message.
        return new TestingSettingsDto(
            JsonNamingPolicy.CamelCase.ConvertName(settings.SchemaNullMode.ToString()));
    }
}
