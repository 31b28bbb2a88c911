/*
 * Updates one organization's mock server and returns its detail view. The server's own settings
 * are written first through Update, which gets effective values, and then through UpdateOverrides,
 * which gets only what the request supplied plus reset flags. After an optional row-version check
 * the change is saved. A config-changed event is then published, and a failure there is only
 * logged. The reply is built from the saved server, its rule count and the organization's
 * defaults. When the organization has no defaults row, the built-in ones are used.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Identity.Contracts;
using MediatR;
using Qualetro.Modules.MockServer.Application.Commands.UpdateMockServer;
using Qualetro.Modules.MockServer.Contracts.Dtos;
using Qualetro.Modules.MockServer.Domain.Entities;
using Qualetro.Modules.MockServer.Domain.Enums;
using Qualetro.Modules.MockServer.Domain.Events;
using Qualetro.Modules.MockServer.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.MockServer.Infrastructure.Handlers;

public class UpdateMockServerCommandHandler : ICommandHandler<UpdateMockServerCommand, MockServerDetailDto>
{
    private readonly MockServerDbContext _dbContext;
    private readonly IPublisher _publisher;
    private readonly ICurrentUserService _currentUser;
    private readonly ILogger<UpdateMockServerCommandHandler> _logger;

    public UpdateMockServerCommandHandler(MockServerDbContext dbContext, IPublisher publisher, ICurrentUserService currentUser, ILogger<UpdateMockServerCommandHandler> logger)
    {
        _dbContext = dbContext;
        _publisher = publisher;
        _currentUser = currentUser;
        _logger = logger;
    }

    public async Task<MockServerDetailDto> Handle(UpdateMockServerCommand request, CancellationToken cancellationToken)
    {
        var mockServer = await _dbContext.MockServers
            .FirstOrDefaultAsync(m => m.PublicId == request.MockServerPublicId && m.OrganizationId == request.OrganizationId, cancellationToken);

        if (mockServer == null)
        {
            throw new NotFoundException($"Mock server {request.MockServerPublicId} not found.", "MOCK_SERVER_NOT_FOUND");
        }

        // Parsing ignores case, so any casing of a member name is accepted. A name that matches no
        // member makes Enum.Parse throw ArgumentException before any change is made. A null keeps
        // the value already stored.
        var parsedTimeFormat = request.DefaultTimeFormat != null
            ? Enum.Parse<TimeFormat>(request.DefaultTimeFormat, true)
            : mockServer.DefaultTimeFormat;
        var parsedDefaultMockType = request.DefaultMockType != null
            ? Enum.Parse<DefaultMockType>(request.DefaultMockType, true)
            : mockServer.DefaultMockType;

        // The last five settings fall back to the stored value when the request leaves them null,
        // so leaving a field out does not clear it.
        mockServer.Update(
            request.Name, request.IsActive, request.ProxyTargetUrl, request.ProxyModeEnabled,
            request.CorsEnabled, request.AllowedOrigins,
            request.FakerLocale ?? mockServer.FakerLocale,
            parsedTimeFormat,
            request.DefaultTimeZone ?? mockServer.DefaultTimeZone,
            parsedDefaultMockType,
            request.BuiltInMatchingEnabled ?? mockServer.BuiltInMatchingEnabled,
            request.RequireToken ?? mockServer.RequireToken);

        // Per-mock overrides for org-scoped settings. Parse the
        // same string -> enum the org-defaults handler uses so the JSON
        // contract stays consistent across both endpoints.
        var parsedTimeFormatNullable = request.DefaultTimeFormat == null
            ? (TimeFormat?)null
            : Enum.Parse<TimeFormat>(request.DefaultTimeFormat, true);
        var parsedDefaultMockTypeNullable = request.DefaultMockType == null
            ? (DefaultMockType?)null
            : Enum.Parse<DefaultMockType>(request.DefaultMockType, true);
        // Here, unlike the Update call above, a null stays null. An omitted field can therefore be
        // told apart from an explicit value, and the reset flags are passed along next to it.
        mockServer.UpdateOverrides(
            request.FakerLocale,
            parsedTimeFormatNullable,
            request.DefaultTimeZone,
            parsedDefaultMockTypeNullable,
            request.BuiltInMatchingEnabled,
            resetFakerLocale: request.ResetFakerLocale,
            resetDefaultTimeFormat: request.ResetDefaultTimeFormat,
            resetDefaultTimeZone: request.ResetDefaultTimeZone,
            resetDefaultMockType: request.ResetDefaultMockType,
            resetBuiltInMatchingEnabled: request.ResetBuiltInMatchingEnabled);

        mockServer.SetModified(request.ModifierUserId);

        // Optimistic concurrency: if client sent RowVersion, use it as the
        // original RowVersion so a concurrent change makes the save fail.
        if (request.ExpectedRowVersion != null)
        {
            _dbContext.Entry(mockServer).Property(e => e.RowVersion).OriginalValue = request.ExpectedRowVersion;
        }

        // Saving happens before publishing, so the event reports only persisted changes. If the
        // save throws, for example on a row-version mismatch, no event is sent.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // Publish ConfigChanged lifecycle event
        try
        {
            // The caller shown in the event is the first non-null of Name, then Email, then
            // "Unknown".
            var callerName = _currentUser.Name ?? _currentUser.Email ?? "Unknown";
            await _publisher.Publish(
                MockServerLifecycleEvent.ConfigChanged(
                    request.OrganizationId, mockServer.ProjectId, request.ModifierUserId, callerName,
                    mockServer.PublicId, mockServer.Name),
                cancellationToken);
        }
        catch (Exception ex)
        {
            // The error is swallowed because the update is already committed. The caller still
            // gets the detail DTO.
            _logger.LogError(ex, "Failed to publish lifecycle event for mock server update");
        }

        // The count is keyed by the internal Id, not the PublicId from the request.
        var ruleCount = await _dbContext.MockRules.CountAsync(r => r.MockServerId == mockServer.Id, cancellationToken);

        // Org defaults are looked up for the organization, falling back to
        // the built-in factory if no row exists.
        var orgDefaults = await _dbContext.OrgMockServerDefaults
            .AsNoTracking()
            .FirstOrDefaultAsync(d => d.OrganizationId == request.OrganizationId, cancellationToken)
            ?? OrgMockServerDefaults.CreateDefault(request.OrganizationId);
        var baseUrl = "";
        return MockServerDtoMapper.ToDetailDto(mockServer, orgDefaults, baseUrl, ruleCount);
    }
}
