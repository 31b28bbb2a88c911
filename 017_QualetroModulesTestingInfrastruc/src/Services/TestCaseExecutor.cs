using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.ValueObjects;
using Qualetro.Shared.Security;

namespace Qualetro.Modules.Testing.Infrastructure.Services;

/// <summary>
/// Aggregat: tek tur sonuçları, tüm sonuç listesi, başarı bayrağı, toplam süre, metrikler.
/// </summary>
public record PerformanceExecutionResultDto(
    IReadOnlyList<IterationResultDto> IterationResults,
    IReadOnlyList<TestCaseExecutionResultDto> AllResults,
    bool AllPassed,
    long TotalElapsedMs,
    PerformanceMetricsDto Metrics);

/// <summary>
/// Pre-request (istek öncesi) script run-time context'i: istek bilgileri,
/// ortam değişkenleri ve runtime değişkenleri.
/// </summary>
public class PreRequestScriptContext
{
    public string Url { get; set; } = string.Empty;
    public string Method { get; set; } = string.Empty;
    /// <summary>
    /// Mutable dictionary, unlike the read-only env variables, so a pre-request script can add or
    /// change headers before the request is sent.
    /// </summary>
    public Dictionary<string, string> Headers { get; set; } = new();
    /// <summary>
    /// Null means the request has no body, which is a distinct case from an empty string.
    /// </summary>
    public string? Body { get; set; }
    public IReadOnlyDictionary<string, string> EnvVariables { get; set; } = new Dictionary<string, string>();
    /// <summary>
    /// Mutable so values set by the script carry on to later steps; environment variables are
    /// exposed read-only and cannot be changed here.
    /// </summary>
    public Dictionary<string, string> RuntimeVariables { get; set; } = new();
}

/// <summary>
/// Post-response (HTTP cevabı aldıktan sonra) script run-time context'i.
/// Cevap `statusCode`, `body`, `headers`, `elapsedMs` ile ortam ve runtime
/// değişkenlerini taşır.
/// </summary>
public class PostResponseScriptContext
{
    public int StatusCode { get; set; }
    public string? Body { get; set; }
    /// <summary>
    /// Response headers are read-only for the script; only runtime variables can be written after a
    /// response.
    /// </summary>
    public IReadOnlyDictionary<string, string> Headers { get; set; } = new Dictionary<string, string>();
    public long ElapsedMs { get; set; }
    public IReadOnlyDictionary<string, string> EnvVariables { get; set; } = new Dictionary<string, string>();
    public Dictionary<string, string> RuntimeVariables { get; set; } = new();
}

/// <summary>
/// Script execution sonucu: başarı, hata, fail sinyali ve mesajı, console
/// output ve set edilen değişkenler.
/// </summary>
public class ScriptExecutionResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    /// <summary>
    /// Separate from Success: a script can run without error and still ask for the test to fail,
    /// with FailureMessage as its reason.
    /// </summary>
    public bool ShouldFail { get; set; }
    public string? FailureMessage { get; set; }
    public List<string> ConsoleOutput { get; set; } = new();
    /// <summary>
    /// Starts empty, so a script that sets nothing still returns a usable collection.
    /// </summary>
    public Dictionary<string, string> SetVariables { get; set; } = new();
}

/// <summary>
/// Auth "pre-resolve" sonucu: çözümlenen <see cref="Config"/> ya da <see cref="Error"/>.
/// </summary>
public sealed record PreResolvedAuth(AuthConfig? Config, string? Error);

/// <summary>
/// Auth çözümleme için gerekli bağlam.
/// </summary>
public sealed record TestAuthResolutionContext(
    long? TestCaseId,
    string? CliAuthConfigOverrideJson,
    Guid? EnvironmentPublicId,
    Guid ProjectPublicId,
    long UserId);

/// <summary>
/// Auth uygulama için gerekli istek bağlamı.
/// </summary>
public sealed record TestAuthApplicationContext(
    long? TestCaseId,
    string Method,
    string ResolvedUrl,
    string? ResolvedBody,
    string? ContentType,
    Dictionary<string, string> ResolvedHeaders,
    string? CliAuthConfigOverrideJson,
    Guid? EnvironmentPublicId,
    Guid ProjectPublicId,
    long UserId,
    int TimeoutSeconds,
    ReadOnlyTargetGuard ReadOnlyTarget = default);
