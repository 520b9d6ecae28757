using System;
using System.Runtime.InteropServices;
using OfficeOpenXMLContentExtractor.ManagedSPI;

namespace OfficeOpenXMLContentExtractor
{
    /// <summary>
    /// Hands log messages to the host's logging callback, with the host's logger context.
    /// </summary>
    public class ManagedLogger : ILogger
    {
        private readonly IntPtr context;
        private readonly LogMessageDelegate logMessage;

        public ManagedLogger(IntPtr loggerPtr)
        {
            var logger = Marshal.PtrToStructure<Logger>(loggerPtr);
            context = logger.m_context;
            logMessage = Marshal.GetDelegateForFunctionPointer<LogMessageDelegate>(logger.m_fpLogMessage);
        }

        public int LogMessage(LogLevel level, string message,
                              [System.Runtime.CompilerServices.CallerFilePath] string sourceFile = null,
                              [System.Runtime.CompilerServices.CallerLineNumber] int lineNumber = 0)
        {
            // The strings are handed over as native UTF-16, as the structs are CharSet.Unicode,
            // and freed once the host returns.
            IntPtr nativeMessage = Marshal.StringToHGlobalUni(message);
            IntPtr nativeSourceFile = Marshal.StringToHGlobalUni(sourceFile);
            try
            {
                return logMessage(context, level, nativeMessage, nativeSourceFile, lineNumber);
            }
            finally
            {
                Marshal.FreeHGlobal(nativeMessage);
                Marshal.FreeHGlobal(nativeSourceFile);
            }
        }

        public void Dispose()
        {
        }
    }
}
