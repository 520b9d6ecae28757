using OfficeOpenXMLContentExtractor.ManagedSPI;

namespace OfficeOpenXMLContentExtractor
{
    /// <summary>
    /// What one Initialize hands to every extractor: the host's logger and the options it set.
    /// Only the image options can change afterwards (UpdatePluginConfiguration).
    /// </summary>
    public class PluginContext
    {
        public PluginContext(ILogger logger, TextExtractionOptions textExtractionOptions, ImageExtractionOptions imageExtractionOptions)
        {
            Logger = logger;
            ImageExtractionOption = imageExtractionOptions;
        }

        public ILogger Logger { get; }

        public ImageExtractionOptions ImageExtractionOption { get; set; }
    }
}
