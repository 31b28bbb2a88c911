/*
 * Report formats numbered from 1; zero matches no named format.
 */
namespace Qualetro.Modules.Testing.Domain.Enums;

public enum ReportFormat { Json = 1, Html = 2, JUnit = 3 }
