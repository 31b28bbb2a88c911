/*
 * Serves an organization's billing state to MCP clients as four read-only tools: subscription,
 * usage limits, AI credit balance and trial. Each tool first resolves the organization id from the
 * MCP session, falling back to the current user's organization. It then sends one MediatR query,
 * or two for credits with history, and flattens the returned DTO into an anonymous object. That
 * object is serialized with the shared McpToolHelper JSON options. Trial DTOs pass through one
 * shared projection, so subscription and trial output describe trials with the same fields.
 */
using System.ComponentModel;
using System.Text.Json;
using MediatR;
using ModelContextProtocol.Server;
using Qualetro.Modules.Billing.Application.Queries;
using Qualetro.Modules.Billing.Contracts;
using Qualetro.Modules.Billing.Contracts.Dtos;
using Qualetro.Modules.Billing.Domain.Enums;
using Qualetro.Modules.Identity.Contracts;

namespace Qualetro.Mcp.Tools;

[McpServerToolType]
public class BillingTools
{
    // Every billing tool is read-only — there is no upgrading, no seat or top-up management
    // over MCP, and that is by design: it is a human's click in the web app, not a prompt.
    // Saying so in each description keeps an agent from looking for a tool that does not exist.
    private const string ReadOnlyNote =
        "Read-only: plan, seat and top-up changes are not available through MCP by design — a human does those in the web app.";

    /// <summary>
    /// The Description text is what a client sees for this tool, so field names it mentions, such
    /// as effectiveTier and planTier, must stay in line with the properties serialized below.
    /// </summary>
    [McpServerTool(Name = "get_subscription"),
     Description("Get the organization's subscription: which plan is in force, its status, how many seats are paid for versus actually used, and whether a plan change is already scheduled for the period end. effectiveTier is the field feature limits are gated on — it accounts for a running trial and the grace period and can differ from the subscribed planTier. Requires organization context. " + ReadOnlyNote)]
    [RequireMcpPermission("billing:read")]
    public static async Task<string> GetSubscription(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        CancellationToken cancellationToken = default)
    {
        // Resolving the organization comes before the query, so a session without organization
        // context is stopped before anything is sent.
        var orgId = ResolveOrgId(server, sessionStore, currentUser);
        var sub = await mediator.Send(new GetSubscriptionQuery(orgId), cancellationToken);

        // A missing subscription gets its own response shape, with subscription set to null plus a
        // note, rather than the flat field list below, so a client must handle both shapes.
        if (sub == null)
        {
            return JsonSerializer.Serialize(new { subscription = (object?)null, note = "No subscription record — the organization is on the free plan." }, McpToolHelper.JsonOptions);
        }

        // The pending fields describe a change already scheduled for the period end, separate from
        // the fields currently in force. Both trial fields go through Project, so a null trial
        // stays null instead of becoming an empty object.
        return JsonSerializer.Serialize(new
        {
            planTier = sub.PlanTier,
            effectiveTier = sub.EffectiveTier,
            status = sub.Status,
            billingInterval = sub.BillingInterval,
            currentPeriodStart = sub.CurrentPeriodStart,
            currentPeriodEnd = sub.CurrentPeriodEnd,
            seatCount = sub.SeatCount,
            activatedMemberCount = sub.ActivatedMemberCount,
            cancelAtPeriodEnd = sub.CancelAtPeriodEnd,
            gracePeriodEndsAt = sub.GracePeriodEndsAt,
            nextInvoiceAmount = sub.NextInvoiceAmount,
            pendingPlanTier = sub.PendingPlanTier,
            pendingBillingInterval = sub.PendingBillingInterval,
            pendingSeatCount = sub.PendingSeatCount,
            pendingChangeEffectiveAt = sub.PendingChangeEffectiveAt,
            hasUsedTrial = sub.HasUsedTrial,
            activeTrial = Project(sub.ActiveTrial),
            expiredTrial = Project(sub.ExpiredTrial)
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Unlike the DTO copy in the other tools, this one adds a derived atLimit flag per category.
    /// </summary>
    [McpServerTool(Name = "get_usage_limits"),
     Description("Get current usage against the plan limits, one entry per category (projects, specs, members, …) with the current count, the maximum and whether the category is unlimited. This is the tool that answers 'why can I not create another one'. Requires organization context. " + ReadOnlyNote)]
    [RequireMcpPermission("billing:read")]
    public static async Task<string> GetUsageLimits(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        CancellationToken cancellationToken = default)
    {
        var orgId = ResolveOrgId(server, sessionStore, currentUser);
        var usage = await mediator.Send(new GetUsageQuery(orgId), cancellationToken);

        return JsonSerializer.Serialize(new
        {
            planTier = usage.PlanTier,
            categories = usage.Categories.Select(c => new
            {
                category = c.Category,
                current = c.Current,
                max = c.Max,
                isUnlimited = c.IsUnlimited,
                atLimit = !c.IsUnlimited && c.Current >= c.Max
            })
        }, McpToolHelper.JsonOptions);
    }

    [McpServerTool(Name = "get_credit_balance"),
     Description("Get the AI credit balance: what is left, what the plan includes, what came from rollover or top-ups, and when the allowance resets. Set includeHistory to also get where the credits went — per day and per feature. Requires organization context. " + ReadOnlyNote)]
    [RequireMcpPermission("billing:read")]
    public static async Task<string> GetCreditBalance(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Also return consumption per day and per feature (default false)")] bool includeHistory = false,
        [Description("For includeHistory: how many days back to aggregate (default 30, max 365)")] int days = 30,
        [Description("For includeHistory: limit the aggregation to one feature ID")] string? featureId = null,
        CancellationToken cancellationToken = default)
    {
        var orgId = ResolveOrgId(server, sessionStore, currentUser);
        var balance = await mediator.Send(new GetCreditBalanceQuery(orgId), cancellationToken);

        // Declared as object so it can hold an anonymous type; it stays null when includeHistory
        // is false. Whether a null history key then appears depends on McpToolHelper.JsonOptions.
        object? history = null;
        if (includeHistory)
        {
            // Out-of-range input is clamped rather than rejected: days 0 or -10 becomes 1, days
            // 400 becomes 365, and days 30 passes unchanged.
            var effectiveDays = Math.Clamp(days, 1, 365);
            // The history query only runs when history was asked for, so the default call costs
            // one query.
            var hist = await mediator.Send(new GetCreditHistoryQuery(orgId, effectiveDays, featureId, 1, 50), cancellationToken);
            // Echoing effectiveDays rather than the raw argument shows the caller the window
            // actually used after clamping. Only the totals and the two aggregations are passed on
            // from the history result.
            history = new
            {
                days = effectiveDays,
                totalTransactions = hist.TotalTransactions,
                dailyAggregation = hist.DailyAggregation.Select(d => new { date = d.Date, creditsUsed = d.CreditsUsed }),
                perFeatureBreakdown = hist.PerFeatureBreakdown.Select(f => new { featureId = f.FeatureId, totalCredits = f.TotalCredits, transactionCount = f.TransactionCount })
            };
        }

        return JsonSerializer.Serialize(new
        {
            tier = balance.Tier,
            remaining = balance.Remaining,
            total = balance.Total,
            included = balance.Included,
            consumed = balance.Consumed,
            rolledOver = balance.RolledOver,
            topUp = balance.TopUp,
            overage = balance.Overage,
            overageCapUsd = balance.OverageCapUsd,
            overageUsedUsd = balance.OverageUsedUsd,
            resetAt = balance.ResetAt,
            history
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// This tool carries no RequireMcpPermission attribute, which matches its description of
    /// needing only organization membership. Adding one would block members without billing:read.
    /// </summary>
    [McpServerTool(Name = "get_trial"),
     Description("Get the organization's trial: which tier it grants, whether it is still running, when it expires and how many days are left. Unlike the other billing tools this one only needs organization membership, not billing:read. Requires organization context. " + ReadOnlyNote)]
    public static async Task<string> GetTrial(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        CancellationToken cancellationToken = default)
    {
        var orgId = ResolveOrgId(server, sessionStore, currentUser);
        var trial = await mediator.Send(new GetTrialQuery(orgId), cancellationToken);

        // A missing trial returns trial as null plus a note; when a trial exists, the note is
        // null.
        return JsonSerializer.Serialize(new
        {
            trial = Project(trial),
            note = trial == null ? "This organization has no trial record." : (string?)null
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// The id carried in the MCP session wins, and the current user's organization is used only
    /// when the session has none. RequireOrgContext runs on the session before either source is
    /// read.
    /// </summary>
    private static long ResolveOrgId(McpServer server, McpSessionStore sessionStore, ICurrentUserService currentUser)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireOrgContext();

        return session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
    }

    /// <summary>
    /// Returning object? lets the anonymous type through; System.Text.Json serializes object-typed
    /// values by their runtime type, so all the listed fields appear. Null in gives null out.
    /// </summary>
    private static object? Project(TrialDto? trial)
    {
        return trial == null
            ? null
            : new
            {
                id = trial.Id,
                trialTier = trial.TrialTier,
                status = trial.Status,
                startsAt = trial.StartsAt,
                expiresAt = trial.ExpiresAt,
                daysRemaining = trial.DaysRemaining,
                convertedAt = trial.ConvertedAt
            };
    }
}
