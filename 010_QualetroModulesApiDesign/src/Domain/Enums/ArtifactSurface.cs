/*
 * Artifact kinds for sync review: mock rules, test cases and monitors.
 */
namespace Qualetro.Modules.ApiDesign.Domain.Enums;

public enum ArtifactSurface
{
    MockRule,
    TestCase,
    Monitor,
}
