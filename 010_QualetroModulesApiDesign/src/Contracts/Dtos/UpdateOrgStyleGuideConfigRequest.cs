/*
 * Both flags are nullable and default to null when omitted.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record UpdateOrgStyleGuideConfigRequest(
    bool? IsEnabled = null,
    bool? EnforceOnPublish = null
);
