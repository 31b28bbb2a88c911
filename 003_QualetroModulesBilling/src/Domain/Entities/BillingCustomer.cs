using Qualetro.Modules.Billing.Domain.Enums;
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Billing.Domain.Entities;

/// <summary>
/// Per-organization Stripe customer mirror holding plan state, grace period, billing profile, tax
/// ID, invoice-email settings and the lifetime credit pool.
/// </summary>
public class BillingCustomer : AuditableEntity, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public string StripeCustomerId { get; private set; } = null!;
    public string Email { get; private set; } = null!;
    public PlanTier PlanTier { get; private set; }
    public SubscriptionStatus SubscriptionStatus { get; private set; }
    public DateTime? GracePeriodEndsAt { get; private set; }

    // Billing profile — mirrored to the Stripe Customer (address + phone) and Tax ID so the
    // invoice PDF carries the customer's billing details verbatim. The columns stay nullable
    // so rows created before this field block existed don't need a sweep.
    public string? CompanyName { get; private set; }
    public string? AddressLine1 { get; private set; }
    public string? AddressLine2 { get; private set; }
    public string? City { get; private set; }
    public string? State { get; private set; }
    public string? PostalCode { get; private set; }
    public string? Country { get; private set; }

    // Address sync status tracks the outbound push to Stripe. The local profile is saved
    // optimistically so the customer sees their entry succeed even when Stripe is degraded;
    // the retry job drains anything still Pending/Failed.
    public StripeSyncStatus AddressSyncStatus { get; private set; } = StripeSyncStatus.Synced;
    public DateTime? AddressSyncedAt { get; private set; }
    public string? AddressSyncError { get; private set; }

    public string? TaxIdType { get; private set; }
    public string? TaxIdValue { get; private set; }
    public TaxIdStatus? TaxIdStatus { get; private set; }
    public string? TaxIdStripeId { get; private set; }
    public TaxExempt TaxExempt { get; private set; } = Enums.TaxExempt.None;

    // Invoice email pipeline fields.
    //   InvoiceEmailEnabled — master on/off toggle (UI checkbox). Defaults to true for every
    //     new customer.
    //   InvoiceCcEmails — semicolon-separated optional cc list. Null when no cc list was
    //     collected.
    public bool InvoiceEmailEnabled { get; private set; } = true;
    public string? InvoiceCcEmails { get; private set; }

    // Lifetime-capped Backup & Basic mode. Two columns, never reset.
    //  - LifetimeCredits: total lifetime credits granted to the org.
    //  - ConsumedLifetimeCredits: incremented by the AI-credit consume path when the org is
    //    in backup mode; cheap enough that the Basic-mode short-circuit can just compare.
    public int LifetimeCredits { get; private set; }
    public int ConsumedLifetimeCredits { get; private set; }

    private BillingCustomer() { }

    public static BillingCustomer Create(long organizationId, string stripeCustomerId, string email)
    {
        // New customers start on Free with Active status and no grace period.
        return new BillingCustomer
        {
            OrganizationId = organizationId,
            StripeCustomerId = stripeCustomerId,
            Email = email,
            PlanTier = PlanTier.Free,
            SubscriptionStatus = SubscriptionStatus.Active
        };
    }

    public void UpdatePlan(PlanTier tier, SubscriptionStatus status)
    {
        PlanTier = tier;
        SubscriptionStatus = status;
    }

    public void UpdateEmail(string email)
    {
        Email = email;
    }

    /// <summary>
    /// Replaces the stored <see cref="StripeCustomerId"/>, e.g. when it was orphaned and has to
    /// be repaired. The column is otherwise written once at creation.
    /// </summary>
    public void ReplaceStripeCustomerId(string newStripeCustomerId)
    {
        StripeCustomerId = newStripeCustomerId;
    }

    /// <summary>
    /// Starts a 7-day grace window from <paramref name="utcNow"/> if one isn't already
    /// running. No-op on subsequent calls — the original grace window is preserved across retry
    /// failures so the user doesn't get a fresh 7 days every time Stripe re-attempts.
    /// </summary>
    public void StartGracePeriod(DateTime utcNow)
    {
        if (GracePeriodEndsAt.HasValue) return;
        // Example: a first failure at day D gives an end of D+7; later calls keep D+7 even if they
        // happen on D+3.
        GracePeriodEndsAt = utcNow.AddDays(7);
    }

    public void ClearGracePeriod() => GracePeriodEndsAt = null;

    /// <summary>True when a grace period is in effect and <paramref name="utcNow"/> is still before the end of that window.</summary>
    public bool IsInGracePeriod(DateTime utcNow)
        => GracePeriodEndsAt.HasValue && utcNow < GracePeriodEndsAt.Value;

    /// <summary>
    /// Replaces the billing address with the supplied values. The sync marker is left
    /// untouched; callers flip it via <see cref="MarkAddressSyncPending"/>.
    /// </summary>
    public void UpdateAddress(
        string companyName,
        string line1,
        string? line2,
        string? city,
        string? state,
        string? postalCode,
        string? country)
    {
        CompanyName = companyName;
        AddressLine1 = line1;
        AddressLine2 = line2;
        City = city;
        State = state;
        PostalCode = postalCode;
        Country = country;
    }

    public void MarkAddressSyncPending() => AddressSyncStatus = StripeSyncStatus.Pending;

    public void MarkAddressSynced()
    {
        AddressSyncStatus = StripeSyncStatus.Synced;
        AddressSyncedAt = DateTime.UtcNow;
        AddressSyncError = null;
    }

    public void MarkAddressSyncFailed(string? error)
    {
        AddressSyncStatus = StripeSyncStatus.Failed;
        // Error text is cut to 500 characters, and an empty string is stored as null.
        AddressSyncError = string.IsNullOrEmpty(error) ? null : (error.Length > 500 ? error[..500] : error);
    }

    public void UpdateTaxId(string? type, string? value, string? stripeId)
    {
        TaxIdType = type;
        TaxIdValue = value;
        TaxIdStripeId = stripeId;
        // Any change, including setting every value to null, resets the status to Pending until it
        // is verified again.
        TaxIdStatus = Enums.TaxIdStatus.Pending;
    }

    public void UpdateTaxIdStatus(TaxIdStatus status) => TaxIdStatus = status;

    public void ClearTaxId()
    {
        TaxIdType = null;
        TaxIdValue = null;
        TaxIdStatus = null;
        TaxIdStripeId = null;
        // Clearing the ID also revokes any exemption: the exemption is only valid while
        // Stripe has a verified ID against the customer.
        TaxExempt = Enums.TaxExempt.None;
    }

    public void SetTaxExempt(TaxExempt exempt) => TaxExempt = exempt;

    /// <summary>
    /// Re-derives the tax exemption designation from the current tax-id + country pair so
    /// every site that mutates either one has a single canonical entry point.
    ///
    /// The rule today is intentionally narrow:
    ///  - Valid EU VAT + country outside DE → <see cref="TaxExempt.Reverse"/> (EU reverse-charge).
    ///  - Anything else → <see cref="TaxExempt.None"/>.
    ///
    /// Country is compared case-insensitively so lowercase "de" from a sloppy caller still
    /// falls into the domestic bucket. A null / empty country is treated as "no country known"
    /// → None, which is the safe default (domestic tax + no reverse charge claim).
    /// </summary>
    public void RecalculateTaxExempt()
    {
        // Only a Valid tax ID of type "eu_vat" can qualify; a Pending status after UpdateTaxId
        // always gives None.
        if (TaxIdStatus != Enums.TaxIdStatus.Valid || TaxIdType != "eu_vat")
        {
            TaxExempt = Enums.TaxExempt.None;
            return;
        }

        // Any non-empty country other than DE counts here; EU membership is not checked, so the
        // caller must make sure a valid EU VAT ID is present.
        var isNonGermanEu = !string.IsNullOrEmpty(Country)
            && !string.Equals(Country, "DE", StringComparison.OrdinalIgnoreCase);

        TaxExempt = isNonGermanEu ? Enums.TaxExempt.Reverse : Enums.TaxExempt.None;
    }

    /// <summary>Whether every field needed for a billing address is populated.</summary>
    public bool HasCompleteAddress()
        => !string.IsNullOrWhiteSpace(AddressLine1)
           && !string.IsNullOrWhiteSpace(City)
           && !string.IsNullOrWhiteSpace(PostalCode)
           && !string.IsNullOrWhiteSpace(Country);

    public void UpdateInvoiceEmailPreferences(bool enabled, string? ccEmails)
    {
        InvoiceEmailEnabled = enabled;
        // Whitespace-only input is stored as null, so GetCcEmailList and the stored column agree
        // on "no cc list".
        InvoiceCcEmails = string.IsNullOrWhiteSpace(ccEmails) ? null : ccEmails;
    }

    public IReadOnlyList<string> GetCcEmailList()
    {
        if (string.IsNullOrWhiteSpace(InvoiceCcEmails))
            return Array.Empty<string>();

        return InvoiceCcEmails
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();
    }

    // ------------------------------------------------------------------------
    // Lifetime-credit state machine (Backup & Basic mode)
    // ------------------------------------------------------------------------

    /// <summary>
    /// Lifetime pool still available — <c>max(0, LifetimeCredits − ConsumedLifetimeCredits)</c>.
    /// Single source of truth for the Basic-mode availability check.
    /// </summary>
    public int RemainingLifetimeCredits()
    {
        var remaining = LifetimeCredits - ConsumedLifetimeCredits;
        // Clamped at zero in case consumption ever runs past the granted total.
        return remaining > 0 ? remaining : 0;
    }

    /// <summary>
    /// Bumps the lifetime pool by a positive amount. Zero and negative amounts are ignored
    /// to keep consumption math monotonic.
    /// </summary>
    public void AddLifetimeCredits(int amount)
    {
        if (amount <= 0) return;
        LifetimeCredits += amount;
    }

    /// <summary>
    /// Draws up to <paramref name="amount"/> from the lifetime pool without throwing on
    /// shortfall. Returns how many credits were actually consumed (possibly less than
    /// <paramref name="amount"/> when the pool is empty).
    /// </summary>
    public int ConsumeLifetimeCredits(int amount)
    {
        if (amount <= 0) return 0;
        var remaining = RemainingLifetimeCredits();
        // A partial take is possible. Example: 3 remaining and 5 requested consumes 3 and returns
        // 3, and the caller handles the shortfall.
        var taken = Math.Min(amount, remaining);
        ConsumedLifetimeCredits += taken;
        return taken;
    }
}
