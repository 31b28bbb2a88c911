/*
 * Carries one request header: its name, its value, and an enabled flag that defaults to true.
 */
using Qualetro.Shared.Authorization;

namespace Qualetro.Modules.Testing.Application.Commands.SetRequestConfig;

[RequirePermission("tests:write")]
public record RequestHeaderInput(string Name, string Value, bool IsEnabled = true);
