namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

public interface IImportFormatDetector
{
    /// <summary>
    /// Takes the whole import content as one string and returns a detection result.
    /// </summary>
    ImportFormatDetectionResult Detect(string content);
}
