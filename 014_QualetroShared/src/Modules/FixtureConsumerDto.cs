namespace Qualetro.Shared.Modules;

/// <summary>
/// Response shape for a module's fixture-consumer roster — every single
/// endpoint and Worker job that names the module in its seeding-dependencies
/// declaration, regardless of which module owns each consumer (unlike
/// per-module <see cref="SeedingStateResult"/>, which only reports the state
/// of the module's own fixture).
/// </summary>
/// <param name="ConsumerType">Either <c>Endpoint</c> or <c>WorkerJob</c>.</param>
/// <param name="ConsumerPublicId">The endpoint/job's registered public id.</param>
/// <param name="ConsumerName">The endpoint's operation name, or the job class name for a Worker job.</param>
/// <param name="ModuleLabel">The module that owns this consumer.</param>
/// <param name="ContextPath">
/// Where the consumer resides: the route path for an endpoint, or the job's
/// library namespace for a Worker job (which has no application-level route).
/// </param>
public sealed record FixtureConsumerDto(
    string ConsumerType,
    Guid ConsumerPublicId,
    string ConsumerName,
    string ModuleLabel,
    string ContextPath);
