/*
 * Integration event carrying a doc page's public id and a row-version string.
 */
using Qualetro.Shared.Events;

namespace Qualetro.Modules.Documentation.Domain.Events;

public record DocPageContentChangedIntegrationEvent(Guid DocPagePublicId, string RowVersion) : IntegrationEvent;
