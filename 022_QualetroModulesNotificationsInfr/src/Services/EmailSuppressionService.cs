using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Notifications.Domain.Entities;
using Qualetro.Modules.Notifications.Infrastructure.Data;

namespace Qualetro.Modules.Notifications.Infrastructure.Services;

/// <inheritdoc />
public class EmailSuppressionService : IEmailSuppressionService
{
    private readonly NotificationsDbContext _db;
    private readonly ILogger<EmailSuppressionService> _logger;

    /// <summary>
    /// Creates the service with its persistence context.
    /// </summary>
    public EmailSuppressionService(NotificationsDbContext db, ILogger<EmailSuppressionService> logger)
    {
        _db = db;
        _logger = logger;
    }

    /// <inheritdoc />
    public Task<bool> IsSuppressedAsync(string email, CancellationToken ct = default)
    {
        // Null, empty or blank input is never treated as suppressed and skips the query.
        if (string.IsNullOrWhiteSpace(email))
            return Task.FromResult(false);

        var normalized = email.Trim().ToLowerInvariant();
        return _db.EmailSuppressions.AnyAsync(e => e.Email == normalized, ct);
    }

    /// <inheritdoc />
    public async Task SuppressAsync(
        string email,
        string reason,
        string deliveryStatus,
        string? messageId = null,
        CancellationToken ct = default)
    {
        // Must match the normalization in IsSuppressedAsync, or lookups miss rows written here.
        var normalized = email.Trim().ToLowerInvariant();

        // Early-exit existence check for the common case (steady-state dispatch
        // against an already-suppressed address). This is NOT the actual
        // race guard — two concurrent dispatches for a brand-new address can
        // both pass this check. The DB-level guard is the unique index on
        // Email which the catch below turns into an idempotent no-op.
        if (await _db.EmailSuppressions.AnyAsync(e => e.Email == normalized, ct))
            return;

        // The entity is only tracked until SaveChangesAsync; a conflict leaves it pending unless
        // cleared.
        _db.EmailSuppressions.Add(EmailSuppression.Create(normalized, reason, deliveryStatus, messageId));
        try
        {
            // Success is logged only after the insert commits.
            await _db.SaveChangesAsync(ct);
            _logger.LogInformation(
                "Suppressed email {Email} (reason {Reason}, status {Status})", normalized, reason, deliveryStatus);
        }
        catch (DbUpdateException ex)
        {
            // A concurrent caller claimed this address between our check and
            // our insert; the unique index rejected the second write. The
            // suppression is in place either way, which is the caller's goal,
            // so this is silent. Clear the tracked-but-unsaved entity so the
            // next SaveChangesAsync on this scoped DbContext doesn't re-fire
            // the same failing INSERT.
            _db.ChangeTracker.Clear();
            // Logged at debug on purpose: a conflict means the address is already suppressed.
            _logger.LogDebug(ex, "EmailSuppression insert for {Email} conflicted (already suppressed)", normalized);
        }
    }
}
