/*
 * Hawk hash choices; zero, and so the default, is Sha256.
 */
namespace Qualetro.Modules.Testing.Domain.Enums;

public enum HawkAlgorithm { Sha256 = 0, Sha1 = 1 }
