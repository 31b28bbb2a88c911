using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Testing.Domain.Entities;

/// <summary>
/// The HTTP request a test case sends (one per case), with its headers and optional pre-request
/// and post-response scripts.
/// </summary>
public class RequestConfig : AuditableEntity, ISoftDeletable, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public long TestCaseId { get; private set; }
    public string Method { get; private set; } = null!;
    public string Url { get; private set; } = null!;
    public string? Body { get; private set; }
    public string? ContentType { get; private set; }
    /// <summary>
    /// Null leaves the timeout unset.
    /// </summary>
    public int? TimeoutMs { get; private set; }
    public string? PreRequestScript { get; private set; }
    public string? PostResponseScript { get; private set; }
    /// <summary>
    /// Both default to true, here and in Update's optional parameters.
    /// </summary>
    public bool FollowRedirects { get; private set; } = true;
    public bool VerifySsl { get; private set; } = true;
    public string? UrlEncoding { get; private set; }

    public bool IsDeleted { get; private set; }
    public DateTime? DeletedAt { get; private set; }
    public long? DeletedBy { get; private set; }

    // Navigation properties
    public TestCase TestCase { get; private set; } = null!;

    private readonly List<RequestHeader> _headers = new();
    public IReadOnlyCollection<RequestHeader> Headers => _headers.AsReadOnly();

    private RequestConfig() { } // EF Core constructor

    public static RequestConfig Create(
        long testCaseId,
        string method,
        string url,
        string? body = null,
        string? contentType = null,
        int? timeoutMs = null,
        string? preRequestScript = null,
        string? postResponseScript = null,
        bool followRedirects = true,
        bool verifySsl = true,
        string? urlEncoding = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(method);
        // The URL may be empty but not null; the method must be non-blank.
        ArgumentNullException.ThrowIfNull(url);

        return new RequestConfig
        {
            TestCaseId = testCaseId,
            Method = method,
            Url = url,
            Body = body,
            ContentType = contentType,
            TimeoutMs = timeoutMs,
            PreRequestScript = preRequestScript,
            PostResponseScript = postResponseScript,
            FollowRedirects = followRedirects,
            VerifySsl = verifySsl,
            UrlEncoding = urlEncoding
        };
    }

    /// <summary>
    /// Replaces every field; nullable ones passed as null are cleared.
    /// </summary>
    public void Update(
        string method,
        string url,
        string? body,
        string? contentType,
        int? timeoutMs,
        string? preRequestScript,
        string? postResponseScript,
        bool followRedirects = true,
        bool verifySsl = true,
        string? urlEncoding = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(method);
        ArgumentNullException.ThrowIfNull(url);
        Method = method;
        Url = url;
        Body = body;
        ContentType = contentType;
        TimeoutMs = timeoutMs;
        PreRequestScript = preRequestScript;
        PostResponseScript = postResponseScript;
        // Omitting followRedirects, verifySsl or urlEncoding in Update resets them to true, true
        // and null rather than keeping the current values.
        FollowRedirects = followRedirects;
        VerifySsl = verifySsl;
        UrlEncoding = urlEncoding;
    }

    /// <summary>
    /// The header is appended as given; its RequestConfigId, Order and name are not compared with
    /// existing headers.
    /// </summary>
    public void AddHeader(RequestHeader header)
    {
        _headers.Add(header);
    }

    /// <summary>
    /// Only this config is flagged; its headers keep their own IsDeleted flags.
    /// </summary>
    public void Delete(long? deletedBy = null)
    {
        IsDeleted = true;
        DeletedAt = DateTime.UtcNow;
        DeletedBy = deletedBy;
    }
}
