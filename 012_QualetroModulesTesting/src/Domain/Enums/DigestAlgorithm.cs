/*
 * Digest algorithms with explicit integers; default(DigestAlgorithm) is MD5, value 0.
 */
namespace Qualetro.Modules.Testing.Domain.Enums;

public enum DigestAlgorithm { MD5 = 0, MD5Sess = 1, SHA256 = 2, SHA256Sess = 3 }
