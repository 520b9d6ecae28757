using OfficeOpenXMLContentExtractor.ManagedSPI;

namespace OfficeOpenXMLContentExtractor {
    /// <summary>
    /// Disposable so that the native logger context can be released when logging ends.
    /// </summary>
    public interface ILogger : System.IDisposable {
        /// <summary>
        /// Logs a message to the logger.
        /// </summary>
        /// <param name="level">Logging level.</param>
        /// <param name="message">Message to be logged.</param>
        /// <param name="sourceFile">Path to the source file of the caller. Overwritten by the passed value during compilation.</param>
        /// <param name="lineNumber">Line number in the code of the caller. Overwritten by the passed value during compilation.</param>
        /// <returns>An <see cref="ErrorCode"/> value.</returns>
        /// <exception cref="NativeSPIException">If logging fails.</exception>
        int LogMessage(LogLevel level, string message,
                       [System.Runtime.CompilerServices.CallerFilePath] string sourceFile = null,
                       [System.Runtime.CompilerServices.CallerLineNumber] int lineNumber = 0);
    }
}; // namespace OfficeOpenXMLContentExtractor
