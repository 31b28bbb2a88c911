using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.Notifications.Contracts.Dtos;

namespace Qualetro.Modules.Notifications.Application.Commands.CreateNotification;

/// <summary>
/// Internal fan-out from Worker event handlers (organization invite, test-run result, etc.) or webhook subscribers.
/// Not exposed via any HTTP endpoint; the <see cref="SystemRequestAttribute"/> declares that explicitly
/// for the architecture guardrail.
/// </summary>
[SystemRequest("Internal fan-out from event handlers (billing webhooks, Hangfire jobs, test runs); never dispatched from an endpoint.")]
public record CreateNotificationCommand(
    long UserId,
    long OrganizationId,
    string Type,
    string Title,
    string? Message = null,
    string? ActionUrl = null,
    long? RelatedProjectId = null,
    string? RelatedProjectName = null,
    string? DedupKey = null
) : ICommand<NotificationDto>;
