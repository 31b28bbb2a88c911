/*
 * Six seed step kinds numbered 0–5; the default, 0, is HttpRequest.
 */
namespace Qualetro.Modules.Testing.Domain.Enums;

public enum SeedStepType { HttpRequest = 0, DelayMs = 1, FixtureLoop = 2, TestCaseRef = 3, Grpc = 4, Plugin = 5 }
