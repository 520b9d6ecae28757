using System;

namespace OfficeOpenXMLContentExtractor
{
    /// <summary>
    /// Thrown when the host's output stream takes no more text; the extractors end the run with
    /// what was written so far and report success.
    /// </summary>
    public class InterruptedException : Exception
    {
        public InterruptedException(string message) : base(message) { }
    }
}
