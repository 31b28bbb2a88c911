using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.Notifications.Contracts.Dtos;

namespace Qualetro.Modules.Notifications.Application.Queries.GetOrgNotificationDefaults;

/// <summary>
/// The organization's default in-app and email settings for every category; a category the
/// organization never set reports both channels enabled. Any member may read them.
/// </summary>
[RequireOrgMembership]
public record GetOrgNotificationDefaultsQuery(long OrganizationId) : IQuery<OrgNotificationDefaultsDto>;
