/*
 * Records the outcome of one test case within a test run. It is built by one of two factory
 * methods: CreateSuccess when a response was received, and CreateError when execution stopped with
 * an error before that. After creation the identifiers, order and tenant fields cannot change;
 * only Delete alters state, by setting the soft-delete fields. CreateSuccess passes the response
 * body through TruncateBody before storing it, while every other text field is stored exactly as
 * given.
 */
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Testing.Domain.Entities;

public class TestResult : AuditableEntity, ISoftDeletable, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public long TestRunId { get; private set; }
    public long TestCaseId { get; private set; }
    public int Order { get; private set; }
    /// <summary>
    /// Null on results built by CreateError, so a null here means no pass/fail verdict was reached;
    /// CreateSuccess always stores true or false.
    /// </summary>
    public bool? Passed { get; private set; }
    public bool IsPending { get; private set; }
    public bool IsBlocked { get; private set; }
    public int? StatusCode { get; private set; }
    public string? StatusText { get; private set; }
    public long? ElapsedMs { get; private set; }
    public string? Error { get; private set; }
    public string? ResponseHeaders { get; private set; }
    public string? ResponseBody { get; private set; }
    public string? AssertionResults { get; private set; }
    public string? ExtractedVariables { get; private set; }
    public string? PreRequestScriptOutput { get; private set; }
    public string? PreRequestScriptError { get; private set; }
    public string? PostResponseScriptOutput { get; private set; }
    public string? PostResponseScriptError { get; private set; }
    public string? ResolvedRequestUrl { get; private set; }
    public string? ResolvedRequestHeaders { get; private set; }
    public string? ResolvedRequestBody { get; private set; }
    public long? ResponseSizeBytes { get; private set; }
    /// <summary>
    /// Stays null unless the caller supplies a row index, since both factories default it to null.
    /// </summary>
    public int? DataRowIndex { get; private set; }

    public bool IsDeleted { get; private set; }
    public DateTime? DeletedAt { get; private set; }
    public long? DeletedBy { get; private set; }

    // Navigation properties
    public TestRun TestRun { get; private set; } = null!;
    public TestCase TestCase { get; private set; } = null!;

    /// <summary>
    /// The constructor is parameterless and private, so the ORM and the two factory methods are the
    /// only ways to construct an instance.
    /// </summary>
    private TestResult() { } // EF Core constructor

    public static TestResult CreateSuccess(
        long testRunId,
        long testCaseId,
        int order,
        bool passed,
        int statusCode,
        string statusText,
        long elapsedMs,
        string responseHeaders,
        string responseBody,
        string assertionResults,
        string extractedVariables,
        string preRequestScriptOutput,
        string preRequestScriptError,
        string postResponseScriptOutput,
        string postResponseScriptError,
        int? dataRowIndex = null,
        string? resolvedRequestUrl = null,
        string? resolvedRequestHeaders = null,
        string? resolvedRequestBody = null,
        long? responseSizeBytes = null,
        long organizationId = 0,
        bool isPending = false,
        bool isBlocked = false)
    {
        // Only the response body is truncated; headers, assertion results, script output and the
        // resolved request are kept at full length. Error stays null on this path.
        return new TestResult
        {
            OrganizationId = organizationId,
            TestRunId = testRunId,
            TestCaseId = testCaseId,
            Order = order,
            Passed = passed,
            IsPending = isPending,
            IsBlocked = isBlocked,
            StatusCode = statusCode,
            StatusText = statusText,
            ElapsedMs = elapsedMs,
            ResponseHeaders = responseHeaders,
            ResponseBody = TruncateBody(responseBody),
            AssertionResults = assertionResults,
            ExtractedVariables = extractedVariables,
            PreRequestScriptOutput = preRequestScriptOutput,
            PreRequestScriptError = preRequestScriptError,
            PostResponseScriptOutput = postResponseScriptOutput,
            PostResponseScriptError = postResponseScriptError,
            DataRowIndex = dataRowIndex,
            ResolvedRequestUrl = resolvedRequestUrl,
            ResolvedRequestHeaders = resolvedRequestHeaders,
            ResolvedRequestBody = resolvedRequestBody,
            ResponseSizeBytes = responseSizeBytes
        };
    }

    public static TestResult CreateError(
        long testRunId,
        long testCaseId,
        int order,
        string error,
        long? elapsedMs = null,
        string? preRequestScriptOutput = null,
        string? preRequestScriptError = null,
        int? dataRowIndex = null,
        string? resolvedRequestUrl = null,
        string? resolvedRequestHeaders = null,
        string? resolvedRequestBody = null,
        long organizationId = 0,
        bool isPending = false,
        bool isBlocked = false)
    {
        // Passed is set to null explicitly. StatusCode, StatusText, response headers and body,
        // assertion results, extracted variables, post-response script fields and
        // ResponseSizeBytes are all left null, so the result carries only the error, timing,
        // pre-request script data and resolved request.
        return new TestResult
        {
            OrganizationId = organizationId,
            TestRunId = testRunId,
            TestCaseId = testCaseId,
            Order = order,
            Passed = null,
            IsPending = isPending,
            IsBlocked = isBlocked,
            Error = error,
            ElapsedMs = elapsedMs,
            PreRequestScriptOutput = preRequestScriptOutput,
            PreRequestScriptError = preRequestScriptError,
            DataRowIndex = dataRowIndex,
            ResolvedRequestUrl = resolvedRequestUrl,
            ResolvedRequestHeaders = resolvedRequestHeaders,
            ResolvedRequestBody = resolvedRequestBody
        };
    }

    /// <summary>
    /// Soft delete flags the row and stamps it with the current UTC time and the optional deleting
    /// user id; calling it again overwrites both the timestamp and the user.
    /// </summary>
    public void Delete(long? deletedBy = null)
    {
        IsDeleted = true;
        DeletedAt = DateTime.UtcNow;
        DeletedBy = deletedBy;
    }

    private static string? TruncateBody(string? body)
    {
        // The limit counts string characters, not encoded bytes.
        const int maxLength = 102400; // 100KB
        if (body == null || body.Length <= maxLength)
            return body;

        // Example: a body of 102,500 characters keeps its first 102,400 and gains the truncation
        // marker, so the stored text ends up slightly longer than the limit.
        return body[..maxLength] + "\n... [truncated]";
    }
}
