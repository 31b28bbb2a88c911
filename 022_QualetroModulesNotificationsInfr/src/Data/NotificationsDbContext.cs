/*
 * Entity Framework Core context for the notifications module. It exposes one set per notification
 * entity and places the whole model in its own database schema. The optional tenant context is
 * passed straight to the auditable base. Entity mappings come from configuration classes in this
 * assembly, so a new entity needs both a set here and a configuration class there.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Notifications.Domain.Entities;
using Qualetro.Shared.Data;
using Qualetro.Shared.Tenancy;

namespace Qualetro.Modules.Notifications.Infrastructure.Data;

public class NotificationsDbContext : AuditableDbContext
{
    public const string SchemaName = "notifications";

    public NotificationsDbContext(
        DbContextOptions<NotificationsDbContext> options,
        ITenantContext? tenant = null)
        : base(options, tenant)
    {
    }

    public DbSet<Notification> Notifications => Set<Notification>();
    public DbSet<NotificationPreference> NotificationPreferences => Set<NotificationPreference>();
    public DbSet<OrgNotificationDefault> OrgNotificationDefaults => Set<OrgNotificationDefault>();
    public DbSet<EmailDigestEntry> EmailDigestEntries => Set<EmailDigestEntry>();
    public DbSet<Webhook> Webhooks => Set<Webhook>();
    public DbSet<WebhookDelivery> WebhookDeliveries => Set<WebhookDelivery>();
    public DbSet<WaitlistEntry> WaitlistEntries => Set<WaitlistEntry>();
    public DbSet<EmailSuppression> EmailSuppressions => Set<EmailSuppression>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Set before any mapping so every table without an explicit schema goes into this schema
        // rather than the database default.
        modelBuilder.HasDefaultSchema(SchemaName);
        base.OnModelCreating(modelBuilder);
        // Applied after the base model setup, so where the assembly's configurations touch the
        // same settings, their values take precedence.
        modelBuilder.ApplyConfigurationsFromAssembly(typeof(NotificationsDbContext).Assembly);
    }
}
