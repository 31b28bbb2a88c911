namespace Qualetro.Modules.Security.Contracts.Dtos;

/// <summary>
/// AI/remediation suggestion for a finding.
/// Source indicates whether the suggestion came from RAG (closed-source content)
/// or a fallback local model (open-source baseline).
/// BudgetWarning is set when the model used may exceed the monthly token budget.
/// </summary>
public record FindingRemediationDto(
    Guid FindingId,

    /// <summary>"rag" | "local" | "none"</summary>
    RemediationSource Source,

    /// <summary>AI-generated or RAG-retrieved remediation guidance text.</summary>
    string Content,

    /// <summary>Guidance entry ID that matched (e.g. "REDIRECT-001"). Null for local/none.</summary>
    string? GuidanceId = null,

    /// <summary>Model used, e.g. "phi3:mini" or "Qualetro.Ai". Null if Source is None.</summary>
    string? ModelUsed = null,

    /// <summary>
    /// True when the cloud budget has been exceeded and a local model was used instead.
    /// </summary>
    bool BudgetWarning = false,

    /// <summary>Human-readable note, e.g. budget exceeded or local fallback message.</summary>
    string? Note = null
);
