/*
 * Scenario run states take values 0–5; the default, 0, is Pending.
 */
namespace Qualetro.Modules.Testing.Domain.Enums;

public enum ScenarioRunStatus { Pending = 0, Running = 1, Passed = 2, Failed = 3, Error = 4, Cancelled = 5 }
