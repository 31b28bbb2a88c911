/*
 * Creates a project inside an organization and returns its details, along with its environments.
 * The handler first checks the organization's project count against billing and picks a slug that
 * is unique within the organization. It then saves the project, its environments and its settings
 * in one retryable database transaction. After the commit it can create a mock server and seed
 * sample fixtures and seeds through MediatR commands, and it publishes a lifecycle event; sample
 * seeding and event publishing are wrapped so that their failures are only logged.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.MockServer.Application.Commands.CreateMockServer;
using Qualetro.Modules.MockServer.Contracts.Dtos;
using Qualetro.Modules.Projects.Application.Commands.CreateProject;
using Qualetro.Modules.Projects.Contracts.Dtos;
using Qualetro.Modules.Projects.Domain.Entities;
using Qualetro.Modules.Projects.Domain.Events;
using Qualetro.Modules.Projects.Domain.Enums;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Services;
using Qualetro.Modules.Testing.Application.Commands.CreateFixture;
using Qualetro.Modules.Testing.Application.Commands.CreateSeed;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Enums;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Qualetro.Modules.Billing.Contracts;
using Qualetro.Modules.Identity.Contracts;

namespace Qualetro.Modules.Projects.Infrastructure.Handlers;

/// <summary>
/// Handles CreateProjectCommand and returns a ProjectDetailDto built from the saved project and the
/// environments created in the same call.
/// </summary>
public class CreateProjectCommandHandler : ICommandHandler<CreateProjectCommand, ProjectDetailDto>
{
    /// <summary>
    /// The unit of work for projects, environments and settings; the slug probe and the transaction
    /// both run through it.
    /// </summary>
    private readonly ProjectsDbContext _dbContext;
    /// <summary>
    /// Sends commands to other modules (mock server, fixtures, seeds) after the project transaction
    /// has committed.
    /// </summary>
    private readonly ISender _sender;
    private readonly IPublisher _publisher;
    private readonly ICurrentUserService _currentUser;
    /// <summary>
    /// Receives the existing project count; what it does with that count is up to the billing
    /// module.
    /// </summary>
    private readonly IBillingModule _billing;
    private readonly ILogger<CreateProjectCommandHandler> _logger;

    public CreateProjectCommandHandler(
        ProjectsDbContext dbContext,
        ISender sender,
        IPublisher publisher,
        ICurrentUserService currentUser,
        IBillingModule billing,
        ILogger<CreateProjectCommandHandler> logger)
    {
        _dbContext = dbContext;
        _sender = sender;
        _publisher = publisher;
        _currentUser = currentUser;
        _billing = billing;
        _logger = logger;
    }

    /// <summary>
    /// The order matters: billing check, then slug resolution, then the transactional insert, then
    /// cross-module follow-ups that need project.PublicId, and finally the response.
    /// </summary>
    public async Task<ProjectDetailDto> Handle(CreateProjectCommand request, CancellationToken cancellationToken)
    {
        // Plan-based project limit check.
        var existingProjectCount = await _dbContext.Projects
            .CountAsync(p => p.OrganizationId == request.OrganizationId, cancellationToken);
        // The count is taken before the new project is added, so an organization with 3 projects
        // passes 3, which is the number already in use.
        await _billing.CheckLimitAsync(
            request.OrganizationId,
            "projects",
            existingProjectCount,
            cancellationToken);

        // Project.Create derives the initial slug from the name, and that slug is the base for the
        // uniqueness probe below.
        var project = Project.Create(
            request.OrganizationId,
            request.Name,
            request.Description);

        // Candidates are tried in order: base, base-1, base-2, and so on. If "api" and "api-1"
        // already exist in the organization, the loop ends on "api-2" with slugSuffix at 3.
        var baseSlug = project.Slug;
        var slug = baseSlug;
        var slugSuffix = 1;

        // Uniqueness is scoped per organization, so two organizations can each own the same slug.
        while (await _dbContext.Projects.AnyAsync(p => p.OrganizationId == request.OrganizationId && p.Slug == slug, cancellationToken))
        {
            slug = $"{baseSlug}-{slugSuffix}";
            slugSuffix++;

            // After slug becomes base-100 the counter reaches 101 and this throws before that
            // candidate is checked, so only base through base-99 are ever probed.
            if (slugSuffix > 100)
                throw new ConflictException("Could not generate unique slug for project.", "SLUG_GENERATION_FAILED");
        }

        // The project is rebuilt only when a suffix was needed, because the instance from
        // Project.Create still carries the base slug.
        if (slug != baseSlug)
        {
            project = Project.CreateWithSlug(
                request.OrganizationId,
                request.Name,
                slug,
                request.Description);
        }

        // Audit fields are set after any rebuild so they land on the instance that gets saved.
        project.SetCreated(request.CreatorUserId);

        // EF Core requires a user-started transaction to run inside the execution strategy's
        // delegate, so that the strategy can replay the whole unit on a transient failure.
        var strategy = _dbContext.Database.CreateExecutionStrategy();
        // Assigned inside the retried delegate and read after it to build the response DTOs.
        List<ProjectEnvironment> environments = null!;
        await strategy.ExecuteAsync(async () =>
        {
            // The project, its environments and its settings either commit together or not at all.
            var tx = await _dbContext.Database.BeginTransactionAsync(cancellationToken);
            try
            {
                // The project is saved on its own first so that project.Id is populated before the
                // environments and settings reference it.
                _dbContext.Projects.Add(project);
                await _dbContext.SaveChangesAsync(cancellationToken);

                // Caller-supplied configs win. A null or empty list falls through to the default
                // environment set.
                if (request.EnvironmentConfigs is { Count: > 0 })
                {
                    // A config without a name gets a label from its type, for example Staging
                    // becomes "Staging". The three trailing false flags are passed as literals for
                    // every caller-supplied environment.
                    environments = request.EnvironmentConfigs.Select(config =>
                        ProjectEnvironment.Create(
                            project.Id,
                            config.Name ?? GetDefaultNameForType(config.Type),
                            config.Type,
                            config.BaseUrl,
                            false, false, false)).ToList();
                }
                else
                {
                    environments = ProjectEnvironment.CreateDefaults(project.Id).ToList();
                }

                // Each environment gets the creator's audit stamp and is only tracked here; the
                // second SaveChanges writes them.
                foreach (var env in environments)
                {
                    env.SetCreated(request.CreatorUserId);
                    _dbContext.Environments.Add(env);
                }

                // Only the mock server toggle changes. Every other setting is read back from the
                // default object, so the defaults are kept.
                var settings = ProjectSettings.CreateDefault(project.Id);
                settings.Update(
                    request.IncludeMockServer,
                    settings.EnableApiTesting,
                    settings.EnableAutoDocumentation,
                    settings.DefaultResponseFormat,
                    settings.RequestTimeoutSeconds);
                settings.SetCreated(request.CreatorUserId);
                _dbContext.ProjectSettings.Add(settings);

                // Writes the environments and settings, then commits; any exception before the
                // commit skips it.
                await _dbContext.SaveChangesAsync(cancellationToken);
                await tx.CommitAsync(cancellationToken);
            }
            finally
            {
                // Disposing an uncommitted transaction rolls it back in EF Core, so a failure
                // partway leaves no project row.
                if (tx is not null)
                    await tx.DisposeAsync();
            }
        });

        // Auto-create mock server if requested (cross-module call via Mediator)
        if (request.IncludeMockServer)
        {
            // This runs after the commit, so if the command fails the exception reaches the caller
            // even though the project already exists.
            await _sender.Send(new CreateMockServerCommand(
                request.OrganizationId,
                project.PublicId,
                $"{project.Name} Mock Server",
                request.CreatorUserId), cancellationToken);
        }

        // Resolve sample-data choice. Defaults to None for backward compatibility.
        var sampleDataSet = request.SampleDataSet != SampleDataSet.None
            ? request.SampleDataSet
            : request.IncludeSampleTestData
                ? SampleDataSet.HelloWorld
                : SampleDataSet.None;

        // Best-effort sample data seeding — never fails the project creation
        if (sampleDataSet != SampleDataSet.None)
        {
            // Exceptions from either seeding routine are caught and logged, so a partial seed
            // keeps whatever fixtures were created before the failing send.
            try
            {
                // Any other SampleDataSet value matches no case and seeds nothing.
                switch (sampleDataSet)
                {
                    case SampleDataSet.HelloWorld:
                        await SeedHelloWorldSampleDataAsync(request, project.PublicId, cancellationToken);
                        break;
                    case SampleDataSet.PetStore:
                        await SeedPetStoreSampleDataAsync(request, project.PublicId, cancellationToken);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Logged as a warning with the data set and the project's public id, because the
                // project itself was saved.
                _logger.LogWarning(ex,
                    "Failed to seed sample test data ({SampleDataSet}) for project {ProjectId}. Project was created successfully.",
                    sampleDataSet, project.PublicId);
            }
        }

        // The DTOs are built from the in-memory entities of the last transaction attempt, and a
        // literal 0 is passed in the sixth position.
        var envDtos = environments
            .Select(e => new EnvironmentDto(
                e.PublicId,
                e.Name,
                e.Type,
                e.BaseUrl,
                e.CreatedAt,
                0,
                FreezesVersion: e.FreezesVersion,
                IsDocsSource: e.IsDocsSource,
                IsMockSource: e.IsMockSource,
                IsReadOnly: e.IsReadOnly))
            .ToList();

        // Cross-module event announcing the new project.
        // Best-effort — never fails the project-creation response.
        try
        {
            // The actor name falls back from Name to Email to the literal "Unknown", so the event
            // never gets a null name.
            var actorName = _currentUser.Name ?? _currentUser.Email ?? "Unknown";
            await _publisher.Publish(
                ProjectLifecycleEvent.ProjectCreated(
                    organizationId: request.OrganizationId,
                    actorUserId: request.CreatorUserId,
                    actorName: actorName,
                    projectPublicId: project.PublicId,
                    projectName: project.Name,
                    projectSlug: project.Slug),
                cancellationToken);
        }
        catch (Exception ex)
        {
            // Logged as an error and swallowed; the caller still receives the created project.
            _logger.LogError(ex, "Failed to publish lifecycle event for project creation");
        }

        // The slug returned here is the resolved one, possibly suffixed, because project is the
        // rebuilt instance when a suffix was used.
        return new ProjectDetailDto(
            project.PublicId,
            project.Name,
            project.Slug,
            project.Description,
            project.CreatedAt,
            project.ModifiedAt,
            envDtos);
    }

    /// <summary>
    /// Known types map to fixed labels, and any other value falls back to the enum member's name.
    /// </summary>
    private static string GetDefaultNameForType(EnvironmentType type) => type switch
    {
        EnvironmentType.Development => "Development",
        EnvironmentType.Test => "Test",
        EnvironmentType.Staging => "Staging",
        EnvironmentType.Production => "Production",
        EnvironmentType.Custom => "Custom",
        _ => type.ToString()
    };

    /// <summary>
    /// Sends three YAML fixtures tagged "sample" and then one seed, each as a separate command in
    /// sequence; a failing send stops the ones after it.
    /// </summary>
    private async Task SeedHelloWorldSampleDataAsync(CreateProjectCommand request, Guid projectPublicId, CancellationToken cancellationToken)
    {
        // User ids 1 to 3 here are the ids the orders fixture refers to through userId.
        await _sender.Send(new CreateFixtureCommand(
            request.OrganizationId, projectPublicId,
            "sample_users",
            "Three sample users (alice / bob / carol) with roles.",
            FixtureFormat.Yaml,
            """
            alice:
              id: 1
              email: alice@example.com
              name: Alice
              role: admin
            bob:
              id: 2
              email: bob@example.com
              name: Bob
              role: member
            carol:
              id: 3
              email: carol@example.com
              name: Carol
              role: member
            """,
            null, "sample", request.CreatorUserId), cancellationToken);

        // Product ids 101 to 105 are the targets of the productId entries in the orders fixture.
        await _sender.Send(new CreateFixtureCommand(
            request.OrganizationId, projectPublicId,
            "sample_products",
            "Five sample products for ordering scenarios.",
            FixtureFormat.Yaml,
            """
            - id: 101
              sku: SKU-001
              name: Starter Widget
              price: 9.99
            - id: 102
              sku: SKU-002
              name: Pro Widget
              price: 29.99
            - id: 103
              sku: SKU-003
              name: Enterprise Widget
              price: 99.00
            - id: 104
              sku: SKU-004
              name: Widget Accessory Pack
              price: 14.50
            - id: 105
              sku: SKU-005
              name: Widget Service Plan
              price: 49.00
            """,
            null, "sample", request.CreatorUserId), cancellationToken);

        // The totals match the referenced products: order 5001 is 2 × 9.99 = 19.98, and order 5002
        // is 99.00 + 14.50 = 113.50.
        await _sender.Send(new CreateFixtureCommand(
            request.OrganizationId, projectPublicId,
            "sample_orders",
            "Two sample orders referencing the sample users and products.",
            FixtureFormat.Yaml,
            """
            - id: 5001
              userId: 1
              items:
                - productId: 101
                  quantity: 2
              total: 19.98
            - id: 5002
              userId: 2
              items:
                - productId: 103
                  quantity: 1
                - productId: 104
                  quantity: 1
              total: 113.50
            """,
            null, "sample", request.CreatorUserId), cancellationToken);

        // A single plain HTTP step with no body, no loop and no captures, which passes only on
        // status 200.
        var healthStep = new SeedStepDto(
            Order: 1,
            Type: SeedStepType.HttpRequest,
            Method: "GET",
            Url: "/health",
            HeadersJson: null,
            BodyJson: null,
            LoopFixturePath: null,
            LoopVariableName: null,
            ExpectedStatusCodes: "200",
            CaptureToVariables: null,
            DelayMs: null,
            TestCasePublicId: null);

        // The seed holds just the health step; the literal true and 30 are its remaining settings.
        await _sender.Send(new CreateSeedCommand(
            request.OrganizationId, projectPublicId,
            "Hello World Seed",
            "Starter seed that pings a /health endpoint.",
            [healthStep],
            [],
            true, 30, request.CreatorUserId), cancellationToken);
    }

    /// <summary>
    /// Sends five YAML fixtures tagged "sample,petstore" and then two seeds, in sequence. Later
    /// fixtures refer to earlier ones by id, but each is sent on its own.
    /// </summary>
    private async Task SeedPetStoreSampleDataAsync(CreateProjectCommand request, Guid projectPublicId, CancellationToken cancellationToken)
    {
        // ── Fixtures ──────────────────────────────────────────────────────
        await _sender.Send(new CreateFixtureCommand(
            request.OrganizationId, projectPublicId,
            "pets",
            "Eight pets of different species, each linked to an owner by ownerId.",
            FixtureFormat.Yaml,
            """
            - id: 1
              name: Buddy
              species: dog
              breed: Golden Retriever
              ageYears: 4
              ownerId: 101
            - id: 2
              name: Whiskers
              species: cat
              breed: Maine Coon
              ageYears: 7
              ownerId: 102
            - id: 3
              name: Nibbles
              species: rabbit
              breed: Holland Lop
              ageYears: 2
              ownerId: 103
            - id: 4
              name: Rex
              species: dog
              breed: German Shepherd
              ageYears: 6
              ownerId: 104
            - id: 5
              name: Luna
              species: cat
              breed: Persian
              ageYears: 3
              ownerId: 101
            - id: 6
              name: Koi
              species: fish
              breed: Butterfly Koi
              ageYears: 5
              ownerId: 105
            - id: 7
              name: Polly
              species: bird
              breed: Macaw
              ageYears: 12
              ownerId: 102
            - id: 8
              name: Shadow
              species: dog
              breed: Labrador
              ageYears: 1
              ownerId: 103
            """,
            null, "sample,petstore", request.CreatorUserId), cancellationToken);

        // Owner ids 101 to 105 are the values used by ownerId in the pets and orders fixtures.
        await _sender.Send(new CreateFixtureCommand(
            request.OrganizationId, projectPublicId,
            "owners",
            "Five pet owners with contact details.",
            FixtureFormat.Yaml,
            """
            - id: 101
              name: Alice Smith
              email: alice@example.com
              phone: "+1-555-0100"
            - id: 102
              name: Bob Johnson
              email: bob@example.com
              phone: "+1-555-0101"
            - id: 103
              name: Carol Williams
              email: carol@example.com
              phone: "+1-555-0102"
            - id: 104
              name: David Brown
              email: david@example.com
              phone: "+1-555-0103"
            - id: 105
              name: Eve Davis
              email: eve@example.com
              phone: "+1-555-0104"
            """,
            null, "sample,petstore", request.CreatorUserId), cancellationToken);

        // Vet ids 201 to 203 are the targets of vetId in the appointments fixture.
        await _sender.Send(new CreateFixtureCommand(
            request.OrganizationId, projectPublicId,
            "vets",
            "Three veterinarians with specialties.",
            FixtureFormat.Yaml,
            """
            - id: 201
              name: Dr. Jane Mitchell
              specialty: Small animals
              yearsExperience: 12
            - id: 202
              name: Dr. Marcus Lee
              specialty: Exotic pets
              yearsExperience: 8
            - id: 203
              name: Dr. Sara Patel
              specialty: Surgery
              yearsExperience: 15
            """,
            null, "sample,petstore", request.CreatorUserId), cancellationToken);

        // Every petId here is between 1 and 8 and every vetId is between 201 and 203, so each
        // appointment resolves against the fixtures above.
        await _sender.Send(new CreateFixtureCommand(
            request.OrganizationId, projectPublicId,
            "appointments",
            "Six upcoming appointments cross-referencing pets + vets.",
            FixtureFormat.Yaml,
            """
            - id: 301
              petId: 1
              vetId: 201
              date: "2026-05-15"
              reason: Annual checkup
              status: scheduled
            - id: 302
              petId: 2
              vetId: 201
              date: "2026-05-16"
              reason: Vaccination
              status: scheduled
            - id: 303
              petId: 6
              vetId: 202
              date: "2026-05-18"
              reason: Fin inspection
              status: scheduled
            - id: 304
              petId: 4
              vetId: 203
              date: "2026-05-20"
              reason: Post-op followup
              status: scheduled
            - id: 305
              petId: 7
              vetId: 202
              date: "2026-05-22"
              reason: Beak trimming
              status: confirmed
            - id: 306
              petId: 3
              vetId: 201
              date: "2026-05-25"
              reason: Dental cleaning
              status: scheduled
            """,
            null, "sample,petstore", request.CreatorUserId), cancellationToken);

        // Each total equals the sum of quantity × unitPrice: 401 is 2 × 24.99 + 8.50 = 58.48, 402
        // is 3 × 18.99 = 56.97, 403 is 12.00 + 2 × 4.50 = 21.00, and 404 is 4 × 9.99 = 39.96.
        await _sender.Send(new CreateFixtureCommand(
            request.OrganizationId, projectPublicId,
            "orders",
            "Four sample orders from the pet store shop with line items.",
            FixtureFormat.Yaml,
            """
            - id: 401
              ownerId: 101
              items:
                - sku: FOOD-DOG-L
                  quantity: 2
                  unitPrice: 24.99
                - sku: TOY-ROPE
                  quantity: 1
                  unitPrice: 8.50
              total: 58.48
            - id: 402
              ownerId: 102
              items:
                - sku: FOOD-CAT-M
                  quantity: 3
                  unitPrice: 18.99
              total: 56.97
            - id: 403
              ownerId: 103
              items:
                - sku: HAY-PREMIUM
                  quantity: 1
                  unitPrice: 12.00
                - sku: CHEW-WOOD
                  quantity: 2
                  unitPrice: 4.50
              total: 21.00
            - id: 404
              ownerId: 105
              items:
                - sku: FISH-PELLETS
                  quantity: 4
                  unitPrice: 9.99
              total: 39.96
            """,
            null, "sample,petstore", request.CreatorUserId), cancellationToken);

        // ── Seeds ─────────────────────────────────────────────────────────
        // Seed 1: Catalogue Setup — POSTs every pet to /pets.
        var petPostStep = new SeedStepDto(
            Order: 1,
            Type: SeedStepType.FixtureLoop,
            Method: "POST",
            Url: "/pets",
            HeadersJson: "{\"Content-Type\":\"application/json\"}",
            BodyJson: "{\"name\":\"{{pet.name}}\",\"species\":\"{{pet.species}}\",\"breed\":\"{{pet.breed}}\",\"ageYears\":{{pet.ageYears}},\"ownerId\":{{pet.ownerId}}}",
            LoopFixturePath: "pets",
            LoopVariableName: "pet",
            ExpectedStatusCodes: "200,201",
            CaptureToVariables: null,
            DelayMs: null,
            TestCasePublicId: null);

        // The first seed has only the pet loop step, with true and 120 as its remaining settings.
        await _sender.Send(new CreateSeedCommand(
            request.OrganizationId, projectPublicId,
            "Catalogue Setup",
            "Posts every pet from the 'pets' fixture to /pets. Use this as a suite's pre-run seed to populate your API with known test data.",
            [petPostStep],
            [],
            true, 120, request.CreatorUserId), cancellationToken);

        // Seed 2: Sample Orders — POSTs four orders, capturing the IDs via
        // createVariable so downstream seeds / tests can reference them.
        var orderSteps = new[]
        {
            CreateOrderSeedStep(0, 401, 101),
            CreateOrderSeedStep(1, 402, 102),
            CreateOrderSeedStep(2, 403, 103),
            CreateOrderSeedStep(3, 404, 105),
        };

        // The steps are numbered 0 to 3, and false and 60 are passed as the remaining settings,
        // unlike the true used by the other seeds.
        await _sender.Send(new CreateSeedCommand(
            request.OrganizationId, projectPublicId,
            "Sample Orders",
            "Creates four sample orders. Demonstrates how to reference nested fixture fields and capture response IDs for downstream steps.",
            orderSteps,
            [],
            false, 60, request.CreatorUserId), cancellationToken);
    }

    /// <summary>
    /// Builds one POST /orders step whose body carries the fixture order id as externalId, plus the
    /// owner. For (0, 401, 101) the body is {"externalId":401,"ownerId":101} and the capture is
    /// "order_401_id:$.id", which stores the response's id field. The doubled braces in the
    /// interpolated string produce literal JSON braces.
    /// </summary>
    private static SeedStepDto CreateOrderSeedStep(int order, int publicId, int ownerId) =>
        new(
            Order: order,
            Type: SeedStepType.HttpRequest,
            Method: "POST",
            Url: "/orders",
            HeadersJson: "{\"Content-Type\":\"application/json\"}",
            BodyJson: $"{{\"externalId\":{publicId},\"ownerId\":{ownerId}}}",
            LoopFixturePath: null,
            LoopVariableName: null,
            ExpectedStatusCodes: "200,201",
            CaptureToVariables: $"order_{publicId}_id:$.id",
            DelayMs: null,
            TestCasePublicId: null);
}
