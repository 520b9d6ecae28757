/*
 * Native-callable entry points of a plugin that detects Office Open XML document types and
 * extracts text, embedded subfiles and metadata for a host that passes raw pointers. Initialize
 * builds a PluginContext, stores it in a static dictionary under a random key and writes that key
 * back to the host; every later call reads the key from pluginContextPtr, looks the context up and
 * returns MissingFile if it is not there. When a timeout is configured, the type, text, subfile
 * and metadata calls run their work on a Task, flag the streams as Canceled on expiry and return
 * Timeout. Subfile extraction is a session: StartExtractionFromStream returns a session id and a
 * subfile count, ExtractSubFileToStream is called per index, and EndExtraction closes the session.
 * Metadata extraction allocates unmanaged memory that FreeMetadata releases, and a shared
 * in-flight counter decides when InvokeGCIfNeeded may force a full collection.
 */
using OfficeOpenXMLContentExtractor.ManagedSPI;
using ParsersMDC;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Packaging;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using DocumentFormat.OpenXml.Packaging;

namespace OfficeOpenXMLContentExtractor
{
    /// <summary>
    /// OfficeOpenXMLContentExtractor plugin extracts text and sub files from MS Word/Excel/Powerpoint documents.
    /// </summary>
    class OfficeOpenXMLExtractor
    {
        #region Entry point from C code

        /// <summary>
        /// Moved some functions out of the static API because a) it didn't work in the SDK and b)
        /// it's repetitive work. Note if we are loading a different library for exchange we should
        /// be able to pass custom delegates for this part instead.
        /// </summary>
        delegate void IdentifyTypeDelegate(PluginContext pluginContext, ManagedInputStream inputStream, out DocumentType docType, out Package package);
        /// <summary>
        /// ExtractTextDelegate, ExtractSubDelegate and ExtractMetaDelegate match the signatures of
        /// the methods they wrap. The timed paths put the method in a local of this type and invoke
        /// it inside Task.Run, with the out results landing in locals captured by the lambda.
        /// </summary>
        delegate void ExtractTextDelegate(ManagedOutputStream outStream, TextExtractionOptions textExtractionOptionsForRequest);
        delegate void ExtractSubDelegate(PluginContext pluginContext, long sessionId, int index, ManagedOutputStream outputStream, out SubfileInfo subFileInfo);
        delegate void ExtractMetaDelegate(out Dictionary<String, String> metadataDictionary);

        /// <summary>
        /// Holds plugin contexts keyed by the number handed back to the host. Initialize clears it
        /// before adding, so a key from an earlier Initialize no longer resolves and calls that
        /// still use it get MissingFile.
        /// </summary>
        private static ConcurrentDictionary<long, PluginContext> map = new ConcurrentDictionary<long, PluginContext>();
        /// <summary>
        /// Produces context keys; Random.Next returns a non-negative int, which is widened to the
        /// 64-bit slot the host stores and passes back.
        /// </summary>
        private static Random random = new Random();

        /// <summary>
        /// Serializes forced collections in InvokeGCIfNeeded so two threads that both see a large
        /// heap do not collect back to back.
        /// </summary>
        private static object _lock = new object();
        /// <summary>
        /// Incremented at the start of each guarded call's try and decremented in its finally
        /// through Interlocked; InvokeGCIfNeeded collects only when it reads zero, so it never
        /// forces a GC while another call is counted as running.
        /// </summary>
        private static volatile int inflightRequests = 0;

        // timeout disabled by default
        private static int timeout = 0;
        // tail-end (ms) part of timeout value to wait for worker thread to exit gracefully after cancel completes
        private const int timeoutTail = 250;

        /// <summary>
        /// The heap threshold is in bytes: the default is 200 * 1,048,576 = 209,715,200, and
        /// Initialize replaces it with a configured megabyte count times MEGABYTE.
        /// </summary>
        private const long MEGABYTE = 1048576L;
        private const long heapSizeThresholdDefault = 200 * MEGABYTE;
        private static long heapSizeThreshold = heapSizeThresholdDefault;
        /// <summary>
        /// Set by Initialize from configuration and reported to the host after each text
        /// extraction; it is passed to TextExtractorFactory so the written text and the reported
        /// charset agree.
        /// </summary>
        private static OfficeOpenXMLContentExtractor.ManagedSPI.Encoding outputEncoding = OfficeOpenXMLContentExtractor.ManagedSPI.Encoding.UTF16;

        static void Main(string[] args)
        {
            // not really using this ...
        }

        /// <summary>
        /// Plugin Initializer
        /// </summary>
        private static void Initialize(IntPtr logger, IntPtr textExtractionOptionsPtr, IntPtr imageExtractionOptionsPtr, IntPtr subfileExtractionOptionsPtr, IntPtr pluginConfigurationPtr, IntPtr pluginContextPtr)
        {
            // The three option blocks are copied out of host memory into managed structs, so later
            // changes the host makes to those blocks are not seen here.
            var managedLogger = new ManagedLogger(logger);
            var textExtractionOptions = Marshal.PtrToStructure<OfficeOpenXMLContentExtractor.ManagedSPI.TextExtractionOptions>(textExtractionOptionsPtr);
            var imageExtractionOptions = Marshal.PtrToStructure<OfficeOpenXMLContentExtractor.ManagedSPI.ImageExtractionOptions>(imageExtractionOptionsPtr);
            var subfileExtractionOptions = Marshal.PtrToStructure<OfficeOpenXMLContentExtractor.ManagedSPI.SubfileExtractionOptions>(subfileExtractionOptionsPtr);

            // The context keeps the logger and the text and image options; from the subfile
            // options only the default charset is used, and it goes to OLEParser below.
            var pluginContext = new PluginContext(managedLogger, textExtractionOptions, imageExtractionOptions);
            // Clearing first means the map holds just this context once Initialize returns; the
            // key is written as a 64-bit value that the other entry points read back with
            // ReadInt64.
            map.Clear();
            var n = random.Next();
            map[n] = pluginContext;
            Marshal.WriteInt64(pluginContextPtr, 0, n);
            
            var pluginConfiguration = Marshal.PtrToStructure<OfficeOpenXMLContentExtractor.ManagedSPI.PluginConfiguration>(pluginConfigurationPtr);
            // OLEParser gets the stream configuration, the signature lists for subfiles to skip
            // and for images, and the default subfile charset before any extraction call can reach
            // it.
            OLEParser.Initialize(managedLogger, pluginConfiguration.m_streamConfiguration, pluginConfiguration.m_skipSubFilesWithSignatures, pluginConfiguration.m_imageSignatures, subfileExtractionOptions.m_defaultCharsetForSubfiles);

            // if we have any config values in the configuration that we expect to override the default values, do so here
            if (!String.IsNullOrEmpty(pluginConfiguration.m_outputEncoding))
            {
                // Trimming and the case-insensitive comparisons accept values such as " utf-8 ".
                // Any other value only logs a warning, leaving outputEncoding at UTF-16 on a first
                // Initialize or at whatever an earlier Initialize set, because the field is static
                // and is not reset here.
                pluginConfiguration.m_outputEncoding = pluginConfiguration.m_outputEncoding.Trim();
                if (pluginConfiguration.m_outputEncoding.Equals("UTF-8", StringComparison.OrdinalIgnoreCase))
                {
                    outputEncoding = OfficeOpenXMLContentExtractor.ManagedSPI.Encoding.UTF8;
                }
                else if (pluginConfiguration.m_outputEncoding.Equals("UTF-16", StringComparison.OrdinalIgnoreCase))
                {
                    outputEncoding = OfficeOpenXMLContentExtractor.ManagedSPI.Encoding.UTF16;
                }
                else if (pluginConfiguration.m_outputEncoding.Equals("UTF-32", StringComparison.OrdinalIgnoreCase))
                {
                    outputEncoding = OfficeOpenXMLContentExtractor.ManagedSPI.Encoding.UTF32;
                }
                else
                {
                    pluginContext.Logger.LogMessage(OfficeOpenXMLContentExtractor.ManagedSPI.LogLevel.WARNING, string.Format("Unsupported OutputEncoding: [{0}]", pluginConfiguration.m_outputEncoding));
                }
            }
            pluginContext.Logger.LogMessage(OfficeOpenXMLContentExtractor.ManagedSPI.LogLevel.INFO, string.Format("Effective OutputEncoding: [{0}]", outputEncoding.ToString()));

            if (!String.IsNullOrEmpty(pluginConfiguration.m_timeout))
            {
                try 
                {
                    // A non-numeric string throws FormatException and only logs a warning. A
                    // negative number is silently ignored, and "0" switches the timeout off, which
                    // makes every call run inline. Like the encoding, the previous static value
                    // stays when the string is rejected.
                    int iParam = Int32.Parse(pluginConfiguration.m_timeout);
                    if (iParam >= 0) 
                    {
                        timeout = iParam; // in milliseconds
                    }
                }
                catch (FormatException)
                {
                    pluginContext.Logger.LogMessage(OfficeOpenXMLContentExtractor.ManagedSPI.LogLevel.WARNING, String.Format("Invalid Timeout value: {0}ms", pluginConfiguration.m_timeout));
                }
            }
            pluginContext.Logger.LogMessage(OfficeOpenXMLContentExtractor.ManagedSPI.LogLevel.INFO, String.Format("Effective Timeout: {0}", timeout));

            if (!String.IsNullOrEmpty(pluginConfiguration.m_heapThreshold))
            {
                try
                {
                    int iParam = Int32.Parse(pluginConfiguration.m_heapThreshold);
                    if (iParam >= 0)
                    {
                        // MEGABYTE is a long, so the product is computed in 64 bits: "512" gives
                        // 536,870,912 bytes and "4096" gives 4,294,967,296 without int overflow.
                        // "0" makes any non-empty heap exceed the threshold whenever no call is in
                        // flight.
                        heapSizeThreshold = iParam * MEGABYTE; // in MBs
                    }
                }
                catch (FormatException)
                {
                    pluginContext.Logger.LogMessage(OfficeOpenXMLContentExtractor.ManagedSPI.LogLevel.WARNING, String.Format("Invalid heap threshold value: {0}B", pluginConfiguration.m_heapThreshold));
                }
            }
            pluginContext.Logger.LogMessage(OfficeOpenXMLContentExtractor.ManagedSPI.LogLevel.INFO, String.Format("Effective Heap Size Threshold: {0}B", heapSizeThreshold));

            pluginContext.Logger.LogMessage(OfficeOpenXMLContentExtractor.ManagedSPI.LogLevel.FINEST, "Plugin Initialized");
        }

        /// <summary>
        /// Updates the plugin configuration.
        /// </summary>
        /// <param name="pluginContextPtr">The plugin context pointer.</param>
        /// <param name="imageExtractionOptionsPtr">The image extraction options pointer.</param>
        /// <returns></returns>
        private static int UpdatePluginConfiguration(IntPtr pluginContextPtr, IntPtr imageExtractionOptionsPtr)
        {
            // Only the image options are replaced; the logger and text options stay as Initialize
            // set them, and the new options apply to calls that read ImageExtractionOption after
            // this returns.
            PluginContext pluginContext = null;
            long n = Marshal.ReadInt64(pluginContextPtr);
            map.TryGetValue(n, out pluginContext);
            if (pluginContext == null)
            {
                return (int)ErrorCode.MissingFile;
            }

            var imageExtractionOptionsFromRequest = Marshal.PtrToStructure<OfficeOpenXMLContentExtractor.ManagedSPI.ImageExtractionOptions>(imageExtractionOptionsPtr);
            pluginContext.ImageExtractionOption = imageExtractionOptionsFromRequest;

            pluginContext.Logger.LogMessage(OfficeOpenXMLContentExtractor.ManagedSPI.LogLevel.INFO, "Updated Plugin Configuration: Extract Images - " + imageExtractionOptionsFromRequest.m_ShouldExtractImages.ToString());
            return (int)ErrorCode.Success;
        }

        /// <summary>
        /// If the passed in docTypePtr is of a supported OOXML filetype it marshals information 
        /// back into the docTypePtr struct and then returns with an error code of Success.
        /// </summary>
        /// <param name="pluginContextPtr"></param>
        /// <param name="inStream"></param>
        /// <param name="docTypePtr"></param>
        /// <returns></returns>
        private static int DetectTypeFromStream(IntPtr pluginContextPtr, IntPtr inStream, IntPtr docTypePtr)
        {
            PluginContext pluginContext = null;
            long n = Marshal.ReadInt64(pluginContextPtr);
            map.TryGetValue(n, out pluginContext);
            if (pluginContext == null)
            {
                return (int)ErrorCode.MissingFile;
            }

            // Declared outside the try so the finally block can close the Package the identifier
            // opened, whichever way the method exits after it has been set.
            Package package = null;

            try
            {
                // The increment sits inside the try so the matching decrement in finally runs on
                // every exit, including the early Timeout return.
                Interlocked.Increment(ref inflightRequests);
                using (var inputStream = new ManagedInputStream(inStream))
                {
                    DocumentType docType = new DocumentType();
                    // With a timeout the identification runs on a thread-pool task. The token
                    // given to Task.Run only stops the task from starting if it is cancelled
                    // first; it does not abort a running delegate, so setting Canceled on the
                    // stream is what the running work can observe.
                    if (timeout > 0)
                    {
                        using (CancellationTokenSource cancelTokenSource = new CancellationTokenSource())
                        {
                            // see comments in SubfileExtractor.cs regarding package param
                            IdentifyTypeDelegate del = FileTypeIdentifier.IdentifyFileType;
                            Task task = Task.Run(() =>
                            {
                                del(pluginContext, inputStream, out docType, out package);
                            }, cancelTokenSource.Token);
                            // Wait returns false on expiry. If the task itself failed, Wait throws
                            // an AggregateException, which the catch below turns into
                            // InternalError.
                            if (!task.Wait(TimeSpan.FromMilliseconds(timeout)))
                            {
                                inputStream.Canceled = true;
                                cancelTokenSource.Cancel();
                                pluginContext.Logger.LogMessage(LogLevel.WARNING, "DetectTypeFromStream timed out");
                                // Gives the worker up to timeoutTail more milliseconds to stop
                                // after cancellation before Timeout is returned. With a 5000 ms
                                // timeout the caller waits at most about 5250 ms, and WaitAny does
                                // not throw if the task faulted.
                                Task.WaitAny(new[] { task }, TimeSpan.FromMilliseconds(timeoutTail));
                                return (int)ErrorCode.Timeout;
                            }
                        }
                    }
                    else
                    {
                        // see comments in SubfileExtractor.cs regarding package param
                        FileTypeIdentifier.IdentifyFileType(pluginContext, inputStream, out docType, out package);
                    }

                    // copying here helps keep declaration in C to sensible size
                    Marshal.StructureToPtr(docType, docTypePtr, false);
                    // The document type has already been copied into the host's struct at this
                    // point; this only traces the value at FINEST level.
                    pluginContext.Logger.LogMessage(OfficeOpenXMLContentExtractor.ManagedSPI.LogLevel.FINEST, "File type from manage code: " + docType.m_documentType);
                }
            }
            catch (Exception e)
            {
                // Every failure in detection, including a bad package, is reported as
                // InternalError after the message and stack trace are logged.
                pluginContext.Logger.LogMessage(OfficeOpenXMLContentExtractor.ManagedSPI.LogLevel.WARNING, e.Message + " StackTrace " + e.StackTrace);
                return (int)ErrorCode.InternalError;
            }
            finally
            {
                // Closing releases the System.IO.Packaging package opened during identification,
                // so the input is not held beyond this call.
                if (package != null)
                {
                    package.Close();
                    package = null;
                }
                Interlocked.Decrement(ref inflightRequests);
                // Runs after the decrement so this call's own count no longer blocks the
                // collection check.
                InvokeGCIfNeeded(pluginContext);
            }

            return (int)ErrorCode.Success;
        }

        /// <summary>
        /// If the passed docType argument matches one of the supported OOXML types it extracts text and writes it back to outStream.
        /// </summary>
        /// <param name="pluginContextPtr"></param>
        /// <param name="docTypePtr"></param>
        /// <param name="textExtractionOptionsPtr"></param>
        /// <param name="inStream"></param>
        /// <param name="outStream"></param>
        /// <returns></returns>
        private static int ExtractTextStreamToStream(IntPtr pluginContextPtr, IntPtr docTypePtr, IntPtr textExtractionOptionsPtr, IntPtr inStream, IntPtr outStream, IntPtr textExtractionEncodingPtr)
        {
            PluginContext pluginContext = null;
            long n = Marshal.ReadInt64(pluginContextPtr);
            map.TryGetValue(n, out pluginContext);
            if (pluginContext == null)
            {
                return (int)ErrorCode.MissingFile;
            }
            
            try
            {
                Interlocked.Increment(ref inflightRequests);
                using (var inputStream = new ManagedInputStream(inStream))
                {
                    using (var outputStream = new ManagedOutputStream(outStream))
                    {
                        // The document type comes from the host, normally as filled by
                        // DetectTypeFromStream, and the text options are read per request rather
                        // than taken from the context.
                        var docType = Marshal.PtrToStructure<OfficeOpenXMLContentExtractor.ManagedSPI.DocumentType>(docTypePtr);
                        var textExtractionOptions = Marshal.PtrToStructure<OfficeOpenXMLContentExtractor.ManagedSPI.TextExtractionOptions>(textExtractionOptionsPtr);
                        // The factory returns null for an unsupported type; a using statement on
                        // null skips Dispose, so the null check inside is reached without an
                        // exception.
                        using (var textExtractor = TextExtractorFactory.CreateTextExtractor(pluginContext, docType, inputStream, outputEncoding))
                        {
                            if (textExtractor == null)
                            {
                                pluginContext.Logger.LogMessage(OfficeOpenXMLContentExtractor.ManagedSPI.LogLevel.WARNING, "ExtractTextStreamToStream called for unsupported file type " + docType.m_documentType);
                                return (int)ErrorCode.FileTypeMismatch;
                            }

                            // this needs to match the inner logic that the inner text extractor might apply
                            TextExtractionEncoding textExtractionEncoding = new TextExtractionEncoding();

                            if (timeout > 0)
                            {
                                using (CancellationTokenSource cancelTokenSource = new CancellationTokenSource())
                                {
                                    ExtractTextDelegate del = textExtractor.ExtractTextToStream;
                                    Task task = Task.Run(() =>
                                    {
                                        del(outputStream, textExtractionOptions);
                                    }, cancelTokenSource.Token);
                                    if (!task.Wait(TimeSpan.FromMilliseconds(timeout)))
                                    {
                                        inputStream.Canceled = true;
                                        // Both wrappers are flagged, so the worker's reads and
                                        // writes can see cancellation from either side.
                                        outputStream.Canceled = true;
                                        cancelTokenSource.Cancel();
                                        pluginContext.Logger.LogMessage(LogLevel.WARNING, "ExtractTextStreamToStream timed out");
                                        Task.WaitAny(new[] { task }, TimeSpan.FromMilliseconds(timeoutTail));
                                        return (int)ErrorCode.Timeout;
                                    }
                                }
                            }
                            else
                            {
                                textExtractor.ExtractTextToStream(outputStream, textExtractionOptions);
                            }

                            // Reports the encoding chosen at Initialize, the same one given to the
                            // extractor factory, so the host decodes the output stream with the
                            // charset it was written in.
                            textExtractionEncoding.m_outputTextCharSet = outputEncoding;
                            // Passing true makes the marshaler release what the existing struct at
                            // textExtractionEncodingPtr refers to before overwriting it, so that
                            // memory must hold a valid struct of this type.
                            Marshal.StructureToPtr(textExtractionEncoding, textExtractionEncodingPtr, true);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                pluginContext.Logger.LogMessage(OfficeOpenXMLContentExtractor.ManagedSPI.LogLevel.WARNING, e.Message + " StackTrace " + e.StackTrace);
                // On the timed path a failure arrives as an AggregateException whose
                // InnerException is what the extractor threw; on the inline path the check looks
                // one level inside the thrown exception. An OpenXmlPackageException there maps to
                // CorruptFileOrPassword, anything else to InternalError.
                if (e.InnerException is OpenXmlPackageException)
                {
                    return (int)ErrorCode.CorruptFileOrPassword;
                }
                else
                {
                    return (int)ErrorCode.InternalError;
                }
            }
            finally
            {
                Interlocked.Decrement(ref inflightRequests);
                InvokeGCIfNeeded(pluginContext);
            }

            return (int)ErrorCode.Success;
        }

        /// <summary>
        /// Begins a new toplevel extraction
        /// </summary>
        /// <param name="pluginContextPtr"></param>
        /// <param name="inStream"></param>
        /// <param name="docTypePtr"></param>
        /// <param name="extractionSessionPtr"></param>
        /// <param name="subFileCountPtr"></param>
        /// <returns></returns>
        private static int StartExtractionFromStream(IntPtr pluginContextPtr, IntPtr inStream, IntPtr docTypePtr, IntPtr extractionSessionPtr, IntPtr subFileCountPtr)
        {
            long n = Marshal.ReadInt64(pluginContextPtr);

            PluginContext pluginContext = null;
            // TryGetValue failing and a stored null both lead to MissingFile.
            if (!map.TryGetValue(n, out pluginContext) || pluginContext == null)
            {
                return (int)ErrorCode.MissingFile;
            }

            try
            {
                Interlocked.Increment(ref inflightRequests);
                var docType = Marshal.PtrToStructure<OfficeOpenXMLContentExtractor.ManagedSPI.DocumentType>(docTypePtr);
                // The type must appear as a value in one of the three MainDocumentTypes
                // dictionaries; anything else is rejected with FileTypeMismatch before the input
                // stream is even wrapped.
                if (!WordprocessingDocumentType.MainDocumentTypes.ContainsValue(docType.m_documentType) && !SpreadsheetDocumentType.MainDocumentTypes.ContainsValue(docType.m_documentType) && !PresentationDocumentType.MainDocumentTypes.ContainsValue(docType.m_documentType))
                {
                    pluginContext.Logger.LogMessage(OfficeOpenXMLContentExtractor.ManagedSPI.LogLevel.WARNING, "StartExtractionFromStream called for unsupported file type " + docType.m_documentType);
                    return (int)ErrorCode.FileTypeMismatch;
                }

                using (var inputStream = new ManagedInputStream(inStream))
                {
                    long extractionSession;
                    int subFileCount;
                    // This call runs inline even when a timeout is configured. The session id and
                    // subfile count it returns are written to the host, which uses them for
                    // ExtractSubFileToStream indices and for EndExtraction.
                    SubfileExtractor.StartExtractionFromStream(pluginContext, docType, inputStream, out extractionSession, out subFileCount, false);
                    Marshal.WriteInt32(subFileCountPtr, subFileCount);
                    Marshal.WriteInt64(extractionSessionPtr, extractionSession);
                }
            }
            catch (Exception e)
            {
                pluginContext.Logger.LogMessage(OfficeOpenXMLContentExtractor.ManagedSPI.LogLevel.WARNING, e.Message + " StackTrace " + e.StackTrace);
                if (e.InnerException is OpenXmlPackageException)
                {
                    return (int)ErrorCode.CorruptFileOrPassword;
                }
                else
                {
                    return (int)ErrorCode.InternalError;
                }
            }
            finally
            {
                // Only the counter is decremented here; this entry point does not run the GC
                // check.
                Interlocked.Decrement(ref inflightRequests);
            }

            return (int)ErrorCode.Success;
        }

        /// <summary>
        /// Gets the Subfile
        /// </summary>
        /// <param name="pluginContextPtr"></param>
        /// <param name="extractionSessionPtr"></param>
        /// <param name="index"></param>
        /// <param name="outStream"></param>
        /// <param name="subFileInfoPtr"></param>
        /// <returns></returns>
        private static int ExtractSubFileToStream(IntPtr pluginContextPtr, IntPtr extractionSessionPtr, int index, IntPtr outStream, IntPtr subFileInfoPtr)
        {
            long n = Marshal.ReadInt64(pluginContextPtr);

            PluginContext pluginContext = null;
            if (!map.TryGetValue(n, out pluginContext) || pluginContext == null)
            {
                return (int)ErrorCode.MissingFile;
            }

            try
            {
                Interlocked.Increment(ref inflightRequests);
                using (var outputStream = new ManagedOutputStream(outStream))
                {
                    // The session id is read per call, so any session started by
                    // StartExtractionFromStream and not yet ended can be addressed; the index is
                    // passed through unchanged to SubfileExtractor.
                    long sessionId = Marshal.ReadInt64(extractionSessionPtr);
                    SubfileInfo subFileInfo = new SubfileInfo();
                    if (timeout > 0)
                    {
                        using (CancellationTokenSource cancelTokenSource = new CancellationTokenSource())
                        {
                            ExtractSubDelegate del = SubfileExtractor.ExtractSubfileToStream;
                            // This call has no input stream, so on timeout only the output wrapper
                            // is flagged as Canceled.
                            Task task = Task.Run(() =>
                            {
                                del(pluginContext, sessionId, index, outputStream, out subFileInfo);
                            }, cancelTokenSource.Token);
                            if (!task.Wait(TimeSpan.FromMilliseconds(timeout)))
                            {
                                outputStream.Canceled = true;
                                cancelTokenSource.Cancel();
                                pluginContext.Logger.LogMessage(LogLevel.WARNING, "ExtractSubFileToStream timed out");
                                Task.WaitAny(new[] { task }, TimeSpan.FromMilliseconds(timeoutTail));
                                return (int)ErrorCode.Timeout;
                            }
                        }
                    }
                    else
                    {
                        SubfileExtractor.ExtractSubfileToStream(pluginContext, sessionId, index, outputStream, out subFileInfo);
                    }

                    // copying here helps keep declaration in C to sensible size
                    Marshal.StructureToPtr(subFileInfo, subFileInfoPtr, false);
                }
            }
            catch (Exception e)
            {
                pluginContext.Logger.LogMessage(OfficeOpenXMLContentExtractor.ManagedSPI.LogLevel.WARNING, e.Message + " StackTrace " + e.StackTrace);
                // Unlike the text and metadata paths, every failure here maps to InternalError,
                // with no separate code for corrupt or password-protected files.
                return (int)ErrorCode.InternalError;
            }
            finally
            {
                Interlocked.Decrement(ref inflightRequests);
            }

            return (int)ErrorCode.Success;
        }

        /// <summary>
        /// Ends a toplevel extraction. All subfile indices become unavailable after this call.
        /// </summary>
        /// <param name="pluginContextPtr"></param>
        /// <param name="extractionSessionPtr"></param>
        /// <returns></returns>
        private static int EndExtraction(IntPtr pluginContextPtr, IntPtr extractionSessionPtr)
        {
            long n = Marshal.ReadInt64(pluginContextPtr);

            PluginContext pluginContext = null;
            if (!map.TryGetValue(n, out pluginContext) || pluginContext == null)
            {
                return (int)ErrorCode.MissingFile;
            }

            try
            {
                Interlocked.Increment(ref inflightRequests);
                long sessionId = Marshal.ReadInt64(extractionSessionPtr);

                // After this call the session's indices can no longer be used, and the GC check in
                // finally runs once the call's count is released.
                SubfileExtractor.EndExtraction(pluginContext, sessionId);
            }
            catch (Exception e)
            {
                pluginContext.Logger.LogMessage(OfficeOpenXMLContentExtractor.ManagedSPI.LogLevel.WARNING, e.Message + " StackTrace " + e.StackTrace);
                return (int)ErrorCode.InternalError;
            }
            finally
            {
                Interlocked.Decrement(ref inflightRequests);
                InvokeGCIfNeeded(pluginContext);
            }

            return (int)ErrorCode.Success;
        }

        /// <summary>
        /// Runs the metadata extractor for the given type and hands the host a Metadata struct of
        /// up to 64 pointers. Each pointer leads to an unmanaged MetadataEntry whose key and value
        /// are NUL-terminated UTF-8 strings in HGlobal memory, and FreeMetadata releases all of
        /// them.
        /// </summary>
        private static int ExtractMetadataFromStream(IntPtr pluginContextPtr, IntPtr docTypePtr, IntPtr inStream, IntPtr metadataPtr)
        {
            PluginContext pluginContext = null;
            long n = Marshal.ReadInt64(pluginContextPtr);
            map.TryGetValue(n, out pluginContext);
            if (pluginContext == null)
            {
                return (int)ErrorCode.MissingFile;
            }

            try
            {
                Interlocked.Increment(ref inflightRequests);
                using (var inputStream = new ManagedInputStream(inStream))
                {
                    var docType = Marshal.PtrToStructure<OfficeOpenXMLContentExtractor.ManagedSPI.DocumentType>(docTypePtr);
                    using (var metadataExtractor = MetadataExtractorFactory.CreateMetadataExtractor(pluginContext, docType, inputStream))
                    {
                        if (metadataExtractor == null)
                        {
                            pluginContext.Logger.LogMessage(OfficeOpenXMLContentExtractor.ManagedSPI.LogLevel.WARNING, "ExtractMetadataFromStream called for unsupported file type " + docType.m_documentType);
                            return (int)ErrorCode.FileTypeMismatch;
                        }

                        // If the extractor returns a null dictionary, the foreach below throws
                        // NullReferenceException, which the catch reports as InternalError.
                        Dictionary<String, String> metadataDictionary = null;
                        if (timeout > 0)
                        {
                            using (CancellationTokenSource cancelTokenSource = new CancellationTokenSource())
                            {
                                ExtractMetaDelegate del = metadataExtractor.ExtractMetadata;
                                Task task = Task.Run(() =>
                                {
                                    del(out metadataDictionary);
                                }, cancelTokenSource.Token);
                                if (!task.Wait(TimeSpan.FromMilliseconds(timeout)))
                                {
                                    inputStream.Canceled = true;
                                    cancelTokenSource.Cancel();
                                    pluginContext.Logger.LogMessage(LogLevel.WARNING, "ExtractMetadataFromStream timed out");
                                    Task.WaitAny(new[] { task }, TimeSpan.FromMilliseconds(timeoutTail));
                                    return (int)ErrorCode.Timeout;
                                }
                            }
                        }
                        else
                        {
                            metadataExtractor.ExtractMetadata(out metadataDictionary);
                        }

                        var metadata = new OfficeOpenXMLContentExtractor.ManagedSPI.Metadata();
                        // The capacity is fixed at 64 slots. A dictionary with 70 entries yields
                        // m_count 64 and one warning naming 70 and 64; which entries survive
                        // depends on the dictionary's enumeration order.
                        metadata.m_metadataEntry = new IntPtr[64];

                        int i = 0;
                        foreach (KeyValuePair<String, String> entry in metadataDictionary)
                        {
                            if (i >= metadata.m_metadataEntry.Length)
                            {
                                pluginContext.Logger.LogMessage(OfficeOpenXMLContentExtractor.ManagedSPI.LogLevel.WARNING, string.Format("Metadata entry count {0} exceeds limit of {1}; remaining entries skipped", metadataDictionary.Count, metadata.m_metadataEntry.Length));
                                break;
                            }

                            OfficeOpenXMLContentExtractor.ManagedSPI.MetadataEntry metadataEntry = new OfficeOpenXMLContentExtractor.ManagedSPI.MetadataEntry();

                            // GetMetadataEntry makes two HGlobal allocations for the key and
                            // value; the entry block below is a third, so each kept entry owns
                            // three allocations.
                            GetMetadataEntry(entry, out metadataEntry);

                            metadata.m_metadataEntry[i] = Marshal.AllocHGlobal(Marshal.SizeOf(metadataEntry));
                            Marshal.StructureToPtr(metadataEntry, metadata.m_metadataEntry[i], false);
                            i = i + 1;
                        }
                        // m_count is the number FreeMetadata later walks, so it must equal the
                        // number of slots actually filled, not the dictionary size.
                        metadata.m_count = i;
                        Marshal.StructureToPtr(metadata, metadataPtr, false);
                    }
                }
            }
            catch (Exception e)
            {
                pluginContext.Logger.LogMessage(OfficeOpenXMLContentExtractor.ManagedSPI.LogLevel.WARNING, e.Message + " StackTrace " + e.StackTrace);
                if (e.InnerException is OpenXmlPackageException)
                {
                    return (int)ErrorCode.CorruptFileOrPassword;
                }
                else
                {
                    return (int)ErrorCode.InternalError;
                }
            }
            finally
            {
                Interlocked.Decrement(ref inflightRequests);
            }

            return (int)ErrorCode.Success;
        }

        /// <summary>
        /// Frees the structure passed in MetadataPtr
        /// </summary>
        /// <param name="pluginContextPtr"></param>
        /// <param name="metadataPtr"></param>
        private static int FreeMetadata(IntPtr pluginContextPtr, IntPtr metadataPtr)
        {
            PluginContext pluginContext = null;
            long n = Marshal.ReadInt64(pluginContextPtr);
            map.TryGetValue(n, out pluginContext);
            if (pluginContext == null)
            {
                return (int)ErrorCode.MissingFile;
            }

            try
            {
                Interlocked.Increment(ref inflightRequests);

                // The struct is read back from host memory, so the pointers freed are the ones
                // ExtractMetadataFromStream wrote there. The block at metadataPtr itself is not
                // freed here.
                var metadata = Marshal.PtrToStructure<OfficeOpenXMLContentExtractor.ManagedSPI.Metadata>(metadataPtr);
                for (int i = 0; i < metadata.m_count; ++i)
                {
                    // The entry must be read before its block is freed, because its key and value
                    // pointers live inside that block; the key and value are therefore released
                    // first and the entry block last.
                    OfficeOpenXMLContentExtractor.ManagedSPI.MetadataEntry metadataEntry = Marshal.PtrToStructure<OfficeOpenXMLContentExtractor.ManagedSPI.MetadataEntry>(metadata.m_metadataEntry[i]);
                    Marshal.FreeHGlobal(metadataEntry.m_key);
                    Marshal.FreeHGlobal(metadataEntry.m_value);
                    Marshal.FreeHGlobal(metadata.m_metadataEntry[i]);
                }
                metadata.m_metadataEntry = null;
            }
            catch (Exception e)
            {
                pluginContext.Logger.LogMessage(OfficeOpenXMLContentExtractor.ManagedSPI.LogLevel.WARNING, e.Message + " StackTrace " + e.StackTrace);
                return (int)ErrorCode.InternalError;
            }
            finally
            {
                Interlocked.Decrement(ref inflightRequests);
                InvokeGCIfNeeded(pluginContext);
            }

            return (int)ErrorCode.Success;
        }

        /// <summary>
        /// Converts dictionary entry to metadata entry
        /// </summary>
        /// <param name="dictionaryEntry"></param>
        /// <param name="metadataEntry"></param>
        private static void GetMetadataEntry(KeyValuePair<String, String> dictionaryEntry, out OfficeOpenXMLContentExtractor.ManagedSPI.MetadataEntry metadataEntry)
        {
            // Each string becomes its UTF-8 bytes plus a trailing zero so the native side gets a C
            // string: "Title" gives 5 bytes and a 6-byte allocation. A null value makes GetBytes
            // throw, which ExtractMetadataFromStream reports as InternalError.
            byte[] tempKeyBuffer = System.Text.Encoding.UTF8.GetBytes(dictionaryEntry.Key);
            byte[] keyByteBuffer = new byte[tempKeyBuffer.Length + 1];
            Array.Copy(tempKeyBuffer, keyByteBuffer, tempKeyBuffer.Length);
            keyByteBuffer[keyByteBuffer.Length - 1] = 0;
            metadataEntry.m_key = Marshal.AllocHGlobal(keyByteBuffer.Length);
            Marshal.Copy(keyByteBuffer, 0, metadataEntry.m_key, keyByteBuffer.Length);

            byte[] tempValueBuffer = System.Text.Encoding.UTF8.GetBytes(dictionaryEntry.Value);
            byte[] valueByteBuffer = new byte[tempValueBuffer.Length + 1];
            Array.Copy(tempValueBuffer, valueByteBuffer, tempValueBuffer.Length);
            valueByteBuffer[valueByteBuffer.Length - 1] = 0;
            metadataEntry.m_value = Marshal.AllocHGlobal(valueByteBuffer.Length);
            Marshal.Copy(valueByteBuffer, 0, metadataEntry.m_value, valueByteBuffer.Length);
        }

        /// <summary>
        /// Forces a full collection only when no call is counted as running and the managed heap is
        /// above heapSizeThreshold.
        /// </summary>
        private static void InvokeGCIfNeeded(PluginContext pluginContext)
        {
            // GetTotalMemory(false) reads the current estimate without triggering a collection, so
            // this cheap first test keeps most calls from taking the lock.
            if (inflightRequests == 0 && GC.GetTotalMemory(false) > heapSizeThreshold)
            {
                lock (_lock)
                {
                    // Rechecked under the lock so a thread that waited while another collected
                    // does not collect again once the heap is already below the threshold.
                    if (GC.GetTotalMemory(false) > heapSizeThreshold)
                    {
                        var sw = Stopwatch.StartNew();
                        // The first collection queues finalizable objects, and
                        // WaitForPendingFinalizers runs them. CompactOnce then makes the second
                        // blocking collection also compact the large object heap, after which the
                        // runtime resets the mode to default.
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                        GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
                        GC.Collect();
                        sw.Stop();
                        // The elapsed time is logged at FINEST so the cost of each forced
                        // collection can be compared against the threshold setting.
                        pluginContext.Logger.LogMessage(OfficeOpenXMLContentExtractor.ManagedSPI.LogLevel.FINEST, "Time in ms to run GC " + sw.ElapsedMilliseconds);
                    }
                }
            }
        }
        #endregion
    }
}
