/*
 * Names the two phases, Pre and Post, of a seed dry run.
 */
namespace Qualetro.Modules.Testing.Application.Commands.DryRunSeed;

public enum SeedRunPhase { Pre, Post }
