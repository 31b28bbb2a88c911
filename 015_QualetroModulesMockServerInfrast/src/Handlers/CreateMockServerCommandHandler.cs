/*
 * Creates the single mock server of a project and seeds its built-in rules. The handler first
 * resolves the project's public id through the projects context and rejects a second server for
 * the same project and organization. It then builds the server, rebuilding it while its mock code
 * already exists. The server insert and the rule seeding run in one transaction inside an EF Core
 * execution strategy. After commit it publishes an Enabled lifecycle event, logging any failure,
 * and maps the server with the organization's defaults into the returned DTO.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.MockServer.Application.Commands.CreateMockServer;
using Qualetro.Modules.MockServer.Contracts.Dtos;
using Qualetro.Modules.MockServer.Domain.Entities;
using Qualetro.Modules.MockServer.Domain.Events;
using Qualetro.Modules.MockServer.Infrastructure.Data;
using Qualetro.Modules.MockServer.Infrastructure.Services;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Microsoft.AspNetCore.Http;

namespace Qualetro.Modules.MockServer.Infrastructure.Handlers;

/// <summary>
/// Handler for CreateMockServerCommand.
/// </summary>
public class CreateMockServerCommandHandler : ICommandHandler<CreateMockServerCommand, MockServerDetailDto>
{
    /// <summary>
    /// The mock server context owns the server and the seeded rules. The projects context below is
    /// used only to turn the project public id into an internal id.
    /// </summary>
    private readonly MockServerDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    /// <summary>
    /// The seeder is called inside the transaction, so the rules it adds are committed or rolled
    /// back together with the server.
    /// </summary>
    private readonly ISmartMockRuleSeeder _ruleSeeder;
    private readonly IPublisher _publisher;
    private readonly ICurrentUserService _currentUser;
    private readonly ILogger<CreateMockServerCommandHandler> _logger;

    public CreateMockServerCommandHandler(
        MockServerDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        ISmartMockRuleSeeder ruleSeeder,
        IPublisher publisher,
        ICurrentUserService currentUser,
        ILogger<CreateMockServerCommandHandler> logger)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _ruleSeeder = ruleSeeder;
        _publisher = publisher;
        _currentUser = currentUser;
        _logger = logger;
    }

    public async Task<MockServerDetailDto> Handle(CreateMockServerCommand request, CancellationToken cancellationToken)
    {
        // Resolve project public ID to internal ID
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId,
            request.OrganizationId,
            cancellationToken);

        // Check if project already has a mock server
        var existingServer = await _dbContext.MockServers
            .FirstOrDefaultAsync(m => m.ProjectId == projectId
                && m.OrganizationId == request.OrganizationId, cancellationToken);

        // Only one server is allowed per project within an organization. An existing one raises a
        // conflict before any entity is built.
        if (existingServer != null)
        {
            throw new ConflictException(
                "A mock server already exists for this project.",
                "MOCK_SERVER_ALREADY_EXISTS");
        }

        // Create mock server
        var mockServer = Domain.Entities.MockServer.Create(
            organizationId: request.OrganizationId,
            projectId: projectId,
            name: request.Name);

        // Ensure unique code
        var codeAttempts = 0;
        // The loop re-creates the entity while its MockCode is already in the table. The counter
        // is checked after each rebuild, so the first code plus up to ten rebuilt codes are
        // tested. On the eleventh rebuild attempts becomes 11, which exceeds 10, and the handler
        // throws without testing that code.
        while (await _dbContext.MockServers.AnyAsync(m => m.MockCode == mockServer.MockCode, cancellationToken))
        {
            mockServer = Domain.Entities.MockServer.Create(
                organizationId: request.OrganizationId,
                projectId: projectId,
                name: request.Name);
            codeAttempts++;
            if (codeAttempts > 10)
            {
                throw new ConflictException(
                    "Could not generate unique mock code.",
                    "MOCK_CODE_GENERATION_FAILED");
            }
        }

        // Audit fields are set before the transaction so they are present on the first save.
        mockServer.SetCreated(request.CreatorUserId);

        // A retrying execution strategy can re-run the whole delegate. For that reason the
        // transaction is begun inside the lambda and not around it.
        var strategy = _dbContext.Database.CreateExecutionStrategy();
        await strategy.ExecuteAsync(async () =>
        {
            await using var tx = await _dbContext.Database.BeginTransactionAsync(cancellationToken);

            _dbContext.MockServers.Add(mockServer);
            // The server is saved first, and the seeder receives mockServer.Id read after this
            // save.
            await _dbContext.SaveChangesAsync(cancellationToken);

            await _ruleSeeder.SeedBuiltInRulesAsync(mockServer.Id, request.CreatorUserId, request.OrganizationId, cancellationToken);

            // The second save persists whatever the seeder added to the context. If anything
            // throws before the commit, disposing tx rolls back the server and its rules together.
            await _dbContext.SaveChangesAsync(cancellationToken);
            await tx.CommitAsync(cancellationToken);
        });

        // Publish lifecycle event
        try
        {
            // The actor name falls back from display name to email to "Unknown".
            var actorUserName = _currentUser.Name ?? _currentUser.Email ?? "Unknown";
            await _publisher.Publish(
                MockServerLifecycleEvent.Enabled(
                    organizationId: request.OrganizationId,
                    projectId: projectId,
                    actorUserId: request.CreatorUserId,
                    actorUserName: actorUserName,
                    mockServerPublicId: mockServer.PublicId,
                    mockServerName: mockServer.Name),
                cancellationToken);
        }
        catch (Exception ex)
        {
            // Publishing happens after commit, so a failure here is logged and the created server
            // is still returned.
            _logger.LogError(ex, "Failed to publish lifecycle event for mock server creation");
        }

        // The read is no-tracking. When the organization has no defaults row, an in-memory default
        // is built for mapping and is not saved.
        var defaults = await _dbContext.OrgMockServerDefaults
            .AsNoTracking()
            .FirstOrDefaultAsync(d => d.OrganizationId == request.OrganizationId, cancellationToken)
            ?? OrgMockServerDefaults.CreateDefault(request.OrganizationId);

        // The rule count is given as 0 even though built-in rules were just seeded, and the
        // command carries no public host, so the mock URL is left empty.
        return MockServerDtoMapper.ToDetailDto(
            mockServer,
            defaults,
            baseUrl: "",
            ruleCount: 0);
    }
}
