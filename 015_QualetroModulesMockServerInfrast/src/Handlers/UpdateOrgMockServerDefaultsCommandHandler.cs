/*
 * Writes an organization's mock server defaults. If no row exists, a built-in one is created,
 * marked as created and added. Enum fields arrive as strings and are parsed ignoring case. Null
 * stays null, and Update receives the result. A row-version check runs only on rows that already
 * existed. The reply turns enum values into camelCase strings and the row version into Base64.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.MockServer.Application.Commands.UpdateOrgMockServerDefaults;
using Qualetro.Modules.MockServer.Contracts.Dtos;
using Qualetro.Modules.MockServer.Domain.Entities;
using Qualetro.Modules.MockServer.Domain.Enums;
using Qualetro.Modules.MockServer.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using System.Text.Json;
using System;

namespace Qualetro.Modules.MockServer.Infrastructure.Handlers;

/// <summary>
/// Handles UpdateOrgMockServerDefaultsCommand.
/// Updates the org defaults row, creating it with the built-in defaults first
/// if it doesn't exist yet.
/// </summary>
public class UpdateOrgMockServerDefaultsCommandHandler : ICommandHandler<UpdateOrgMockServerDefaultsCommand, OrgMockServerDefaultsDto>
{
    private readonly MockServerDbContext _dbContext;

    public UpdateOrgMockServerDefaultsCommandHandler(MockServerDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<OrgMockServerDefaultsDto> Handle(UpdateOrgMockServerDefaultsCommand request, CancellationToken cancellationToken)
    {
        var defaults = await _dbContext.OrgMockServerDefaults
            .FirstOrDefaultAsync(d => d.OrganizationId == request.OrganizationId, cancellationToken);

        // Captured before the null branch reassigns defaults, since afterwards it is never null.
        var isNew = defaults == null;
        if (defaults == null)
        {
            defaults = OrgMockServerDefaults.CreateDefault(request.OrganizationId);
            defaults.SetCreated(request.ModifierUserId);
            _dbContext.OrgMockServerDefaults.Add(defaults);
        }

        var parsedTimeFormat = request.DefaultTimeFormat == null
            ? (TimeFormat?)null
            : Enum.Parse<TimeFormat>(request.DefaultTimeFormat, true);
        var parsedMockType = request.DefaultMockType == null
            ? (DefaultMockType?)null
            : Enum.Parse<DefaultMockType>(request.DefaultMockType, true);
        defaults.Update(
            request.FakerLocale,
            parsedTimeFormat,
            request.DefaultTimeZone,
            parsedMockType,
            request.BuiltInMatchingEnabled);

        defaults.SetModified(request.ModifierUserId);

        // A freshly created row has no stored version to compare against, so any client-sent
        // version is ignored for it.
        if (!isNew && request.ExpectedRowVersion != null)
        {
            _dbContext.Entry(defaults).Property(e => e.RowVersion).OriginalValue = request.ExpectedRowVersion;
        }

        await _dbContext.SaveChangesAsync(cancellationToken);

        // ConvertName lowers the leading capital of the enum member name, so a member written as
        // "FooBar" is returned as "fooBar".
        return new OrgMockServerDefaultsDto(
            defaults.PublicId,
            defaults.FakerLocale,
            JsonNamingPolicy.CamelCase.ConvertName(defaults.DefaultTimeFormat.ToString()),
            defaults.DefaultTimeZone,
            JsonNamingPolicy.CamelCase.ConvertName(defaults.DefaultMockType.ToString()),
            defaults.BuiltInMatchingEnabled,
            defaults.CreatedAt,
            defaults.ModifiedAt,
            Convert.ToBase64String(defaults.RowVersion));
    }
}
