/*
 * Chooses whether imported test data replaces existing data or is appended.
 */
namespace Qualetro.Modules.Testing.Application.Commands.ImportTestData;

public enum ImportMode { Replace, Append }
