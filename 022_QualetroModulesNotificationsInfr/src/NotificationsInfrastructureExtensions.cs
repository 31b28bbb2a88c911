using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Qualetro.Modules.Notifications.Contracts;
using Qualetro.Modules.Notifications.Infrastructure.Configuration;
using Qualetro.Modules.Notifications.Infrastructure.Data;
using Qualetro.Modules.Notifications.Infrastructure.Jobs;
using Qualetro.Modules.Notifications.Infrastructure.Services;
using Qualetro.Shared.Data;
using Qualetro.Shared.Security;

using System.Reflection;
using Microsoft.Extensions.Options;
namespace Qualetro.Modules.Notifications.Infrastructure;

/// <summary>
/// Extension methods to register all Notifications module infrastructure services with the DI container.
/// </summary>
public static class NotificationsInfrastructureExtensions
{
    /// <summary>
    /// Returns the Notifications.Infrastructure assembly for MediatR handler scanning.
    /// </summary>
    public static Assembly HandlersAssembly => typeof(NotificationsInfrastructureExtensions).Assembly;

    /// <summary>
    /// Adds all Notifications module infrastructure services including DbContext, repositories, and services.
    /// </summary>
    /// <param name="services">The service collection.</param>
    /// <param name="configuration">The application configuration.</param>
    /// <returns>The service collection for chaining.</returns>
    public static IServiceCollection AddNotificationsInfrastructure(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // A null connection string is passed through as is; this method does not check for it.
        var connectionString = configuration.GetConnectionString("DefaultConnection");
        
        // Database context
        services.AddModuleDbContext<NotificationsDbContext>(connectionString, "notifications");
        
        // Configuration options
        services.Configure<EmailSettings>(configuration.GetSection("Email"));
        // Email delivery suppression — consulted before every send.
        services.AddScoped<IEmailSuppressionService, EmailSuppressionService>();
        // Azure Event Grid webhook that feeds the suppression list.
        services.Configure<AcsEventGridSettings>(configuration.GetSection("AcsEventGrid"));
        // Registered as a concrete type with no interface, so callers resolve
        // AcsEmailDeliveryProcessor directly; scoped because it depends on the scoped suppression
        // service.
        services.AddScoped<AcsEmailDeliveryProcessor>();
        
        // Choose email sender based on configuration
        var emailSettings = configuration.GetSection("Email").Get<EmailSettings>();
        // The provider is read once at registration, so changing Email:Provider takes effect only
        // on restart; a missing section, a missing Provider or any value other than
        // "AzureCommunication" (case-insensitive) selects SendGrid.
        if (string.Equals(emailSettings?.Provider, "AzureCommunication", StringComparison.OrdinalIgnoreCase))
        {
            services.AddScoped<IEmailSender, AzureCommunicationEmailService>();
        }
        else
        {
            services.AddScoped<IEmailSender, SendGridEmailService>();
        }
        
        // Email queue service — durable persistence wrapper around IEmailSender
        services.AddScoped<IEmailService, QueuedEmailService>();
        
        // Email template service
        services.AddScoped<IEmailTemplateService, EmailTemplateService>();
        
        // Resolves correct clickable URLs (Web + Tasks) from regional tenant data
        services.AddSingleton<IEmailLinkResolver, RegionAwareEmailLinkResolver>();
        
        // The scheduler is a hosted service, so it lives for the whole app lifetime and cannot
        // take scoped services such as this one through its constructor.
        services.AddScoped<IWebhookDeliveryService, WebhookDeliveryService>();
        services.AddHostedService<WebhookRetryScheduler>();
        // Delivery channels & preference resolver
        services.AddScoped<INotificationPreferenceResolver, NotificationPreferenceResolver>();
        services.AddScoped<IInAppDeliveryChannel, InAppDeliveryChannel>();
        services.AddScoped<IEmailDeliveryChannel, EmailDeliveryChannel>();
        services.AddScoped<IWebhookDeliveryChannel, WebhookDeliveryChannel>();
        services.AddScoped<IEmailDigestService, EmailDigestService>();
        services.AddHostedService<EmailDigestScheduler>();
        // Retention and fan-out jobs are registered as concrete scoped types, to be resolved
        // inside a scope per run.
        services.AddScoped<NotificationsRetentionJob>();
        services.AddHostedService<NotificationsRetentionScheduler>();
        // The dispatcher throttles security scan summaries through the in-process memory cache.
        services.AddMemoryCache();
        services.AddScoped<EventDispatcherService>();
        services.AddScoped<EventFanOutJob>();
        services.AddScoped<IUnsubscribeTokenService, UnsubscribeTokenService>();
        
        // HttpClient for webhook delivery
        services.AddHttpClient("WebhookClient", client =>
        {
            // A 30-second ceiling per webhook call keeps one slow endpoint from stalling delivery.
            client.Timeout = TimeSpan.FromSeconds(30);
            client.DefaultRequestHeaders.Add("User-Agent", "Qualetro-Webhook/1.0");
        }).AddSsrfProtection();

        // Slack OAuth service + HttpClient
        services.AddOptions<Contracts.SlackOAuthOptions>()
            .BindConfiguration("SlackOAuth")
            .ValidateOnStart();
        // This validator, together with ValidateOnStart, makes invalid SlackOAuth settings fail at
        // host start rather than at the first OAuth call.
        services.AddSingleton<IValidateOptions<SlackOAuthOptions>, SlackOAuthOptionsValidator>();
        // SlackOAuthService protects the OAuth state with the data-protection key ring.
        services.AddDataProtection();
        services.AddScoped<ISlackOAuthService, SlackOAuthService>();
        services.AddHttpClient("SlackOAuth", client =>
        {
            // Slack OAuth calls get a shorter 15-second timeout than webhook calls.
            client.Timeout = TimeSpan.FromSeconds(15);
            client.DefaultRequestHeaders.Add("User-Agent", "Qualetro/1.0");
        });

        // Module interface for cross-module event subscriptions
        services.AddScoped<INotificationsModule, NotificationsModule>();
        
        return services;
    }
}
