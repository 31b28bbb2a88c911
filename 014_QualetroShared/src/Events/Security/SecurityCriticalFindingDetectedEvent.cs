/*
 * MediatR notification rather than an integration event, locating a finding by project, method and
 * path.
 */
using System;

namespace Qualetro.Shared.Events.Security;

public record SecurityCriticalFindingDetectedEvent(
    long ProjectId,
    long OrganizationId,
    Guid FindingPublicId,
    string Title,
    string Method,
    string Path) : MediatR.INotification;
