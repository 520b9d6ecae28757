/*
 * Finds embedded content inside OLE compound-file objects and later copies it out. Initialize must
 * run first: it fills the static logger, subfile charset, stream configurations and signature
 * lists that every other member reads. Parse inspects a compound file in a fixed order: first the
 * CompObj user type, then an Ole10Native stream, then the configured stream names. It returns
 * StreamInfo records holding a name, a leading-byte signature, and the offset and length of the
 * data within one named stream. A SubfileEntry built from a StreamInfo lets ParseSubfile reopen
 * the compound file, rebuild that same byte window and copy it to the output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using OfficeOpenXMLContentExtractor.ManagedSPI;

namespace OfficeOpenXMLContentExtractor
{
    public class OLEParser
    {
        /// <summary>
        /// Describes one candidate embedded item. The constructor reads the leading bytes once and
        /// classifies them, so the source stream can be disposed right after construction, as every
        /// caller here does. Position and AttachmentSize stay 0 and -1 until SetCoordinates records
        /// where the item lies within its named stream.
        /// </summary>
        public class StreamInfo
        {
            public StreamInfo(string filename, string streamName, Stream stream)
            {
                this.FileName = filename;
                this.StreamName = streamName;

                // maxSignatureLength comes from Initialize, so the signature is long enough for
                // the longest skip, image or WMF pattern; before Initialize it is 0 and the
                // signature is empty.
                int signatureLength = maxSignatureLength;

                byte[] signature = new byte[signatureLength];
                // Rewinds first so the signature is always the stream's first bytes, even if the
                // caller has moved the position.
                stream.Seek(0, SeekOrigin.Begin);

                // returned actual length may not be same as length param.
                int returnedLength = stream.Read(signature, 0, signatureLength);
                if (returnedLength < signatureLength)
                {
                    // Shortens the array to the bytes actually read, so unfilled zero bytes are
                    // not part of the signature. Example: a 5-byte stream with maxSignatureLength
                    // 8 yields a 5-byte signature.
                    Array.Resize(ref signature, returnedLength);
                }
                Signature = signature;
                this.IsWmf = OLEParser.IsWMFStream(this.Signature);
                // WMF is tested first and counts as an image even when no configured image
                // signature matches.
                this.IsImage = this.IsWmf || OLEParser.IsImageStream(this.Signature);
                    
                this.Position =  0;
                this.AttachmentSize = -1;                

            }
            /// <summary>
            /// Records the offset and length of the item within the stream named by StreamName;
            /// ParseSubfile later uses them to cut the same window.
            /// </summary>
            public void SetCoordinates(long position, long attachmentSize)
            {                
                this.Position = position;
                this.AttachmentSize = attachmentSize;
            }


            public string FileName { get; }
            public byte[] Signature { get; }
            public string StreamName { get; }
            public bool IsImage { get; }
            public bool IsWmf { get; }
            public long Position { get; private set; }
            public long AttachmentSize { get; private set; }
        }


        /// <summary>
        /// Identifies what ParseSubfile should copy out: either the whole input (IsOriginalStream)
        /// or a window of AttachmentSize bytes starting at Position inside the named compound-file
        /// stream.
        /// </summary>
        public class SubfileEntry
        {
            public Uri PartUri { get; }
            public bool IsOriginalStream { get; }
            public SubFileType FileType { get; }
            public string StreamName { get; }
            public long Position { get; }
            public long AttachmentSize { get; }
            public string Name { get; }            
            /// <summary>
            /// Entry for the container itself. The empty StreamName and AttachmentSize of -1 are
            /// not read, because ParseSubfile copies the whole input when IsOriginalStream is true.
            /// </summary>
            public SubfileEntry(string filename, Uri partUri, SubFileType type)
            {
                this.Name = filename;
                this.PartUri = partUri;
                this.IsOriginalStream = true;
                this.FileType = type;
                this.StreamName = "";
                this.Position = 0;
                this.AttachmentSize = -1;
            }
            /// <summary>
            /// Copies the name and coordinates from a StreamInfo. SetCoordinates must have been
            /// called on it first, otherwise the window would start at 0 with size -1.
            /// </summary>
            public SubfileEntry(Uri partUri, SubFileType type, StreamInfo info)
            {
                this.Name = info.FileName;
                this.PartUri = partUri;
                this.IsOriginalStream = false;
                this.FileType = type;
                this.StreamName = info.StreamName;
                this.Position = info.Position;
                this.AttachmentSize = info.AttachmentSize;
            }
        }

        /// <summary>
        /// Must be called before any other member. It replaces all static state, so calling it
        /// again changes later parses. streamConfigurations uses the format read by
        /// TokenizeStreamConfiguration. The signature lists go through Utility.TokenizeSignatures,
        /// which also reports each list's longest signature.
        /// </summary>
        public static void Initialize(ILogger logger, string streamConfigurations, string skipSubFilesWithSignatures, string imageSignatures,
            string defaultCharsetForSubfiles)
        {
            OLEParser.logger = logger;

            // map the native charset name to its .NET equivalent
            defaultCharsetForSubfiles = GetManagedCharsetEquivalent(defaultCharsetForSubfiles);

            // make legacy code page encodings available
            System.Text.Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // The provider is registered before this lookup so that code-page names such as
            // shift_jis resolve. An unknown name makes GetEncoding throw here, before the stream
            // configurations and signatures are stored.
            subfileEncoding = System.Text.Encoding.GetEncoding(defaultCharsetForSubfiles);

            logger.LogMessage(LogLevel.INFO, string.Format("Received streamConfigurations: {0}, skipSubFilesWithSignatures: {1}, imageSignatures: {2}",
                streamConfigurations, skipSubFilesWithSignatures, imageSignatures));
            OLEParser.streamConfigurations = TokenizeStreamConfiguration(logger, streamConfigurations);
            OLEParser.skipSubFilesWithSignatures = Utility.TokenizeSignatures(logger, skipSubFilesWithSignatures, out maxSkipSignatureLength);
            OLEParser.imageSignatures = Utility.TokenizeSignatures(logger, imageSignatures, out maxImageSignatureLength);
            // Example: a longest skip signature of 8 bytes and a longest image signature of 3
            // bytes give 8; if both were 2, the 4-byte WMF signature would make it 4.
            maxSignatureLength = Math.Max(Math.Max(maxSkipSignatureLength, maxImageSignatureLength), WMF_SIGNATURE.Length);
            logger.LogMessage(LogLevel.INFO, string.Format("Using streamConfigurations: {0}, skipSubFilesWithSignatures: {1}, imageSignatures: {2}", 
                string.Join(",",OLEParser.streamConfigurations), string.Join(",",OLEParser.skipSubFilesWithSignatures), 
                string.Join(",",OLEParser.imageSignatures)));
        }


        /// <summary>
        /// Base for format errors found while decoding a stream; ParseOle10NativePackage rethrows
        /// these unchanged instead of wrapping them.
        /// </summary>
        private class ParseException : Exception
        {
            public ParseException(string msg) : base(msg) { }
        }

        /// <summary>
        /// The id tells which check failed: 1 total size, 2 marker, 3 header end, 4 data size
        /// beyond the remaining bytes.
        /// </summary>
        private class UnknownOLE10NativeStreamException : ParseException
        {
            public UnknownOLE10NativeStreamException(int id) : base("unknown OLE10Native stream " + id) { }
        }


        /// <summary>
        /// One stream name to look for in ParseStreams, with whether to keep searching after it is
        /// found and whether the container itself should also be emitted.
        /// </summary>
        private struct StreamConfiguration
        {
            public StreamConfiguration(string streamName, bool shouldContinue, bool shouldIncludeOriginal)
            {
                StreamName = streamName;
                ShouldContinue = shouldContinue;
                ShouldIncludeOriginal = shouldIncludeOriginal;
            }
            public string StreamName { get; set; }
            public bool ShouldContinue { get; set; }
            public bool ShouldIncludeOriginal { get; set; }

            public override string ToString()
            {
                return "StreamName: " + StreamName + " ShouldContinue: " + ShouldContinue + " ShouldIncludeOriginal: " + ShouldIncludeOriginal;
            }
        }

        /// <summary>
        /// Parses entries separated by ';', each as 'name,continue,includeOriginal'; e.g.
        /// "A,true,false;B,false,true" gives two entries in that order. Empty segments such as a
        /// trailing ';' are skipped, and tokens past the third are ignored. Entries with fewer than
        /// three fields are logged and dropped. An entry whose flags Boolean.Parse rejects is also
        /// logged and dropped, without stopping the rest.
        /// </summary>
        private static List<StreamConfiguration> TokenizeStreamConfiguration(ILogger logger, string streamConfigurations)
        {
            var streamConfig = new List<StreamConfiguration>();
            foreach (string config in streamConfigurations.Split(";"))
            {
                if (config.Length > 0)
                {
                    string[] tokens = config.Split(",");
                    if (tokens.Length < 3)
                    {
                        logger.LogMessage(LogLevel.FINER, "Ignoring stream configuration as required number of parameters not found. Configuration: " + config);
                        continue;
                    }

                    try
                    {
                        streamConfig.Add(new StreamConfiguration(tokens[0], Boolean.Parse(tokens[1]), Boolean.Parse(tokens[2])));
                    }
                    catch (Exception e)
                    {
                        logger.LogMessage(LogLevel.WARNING, "There was exception parsing the stream configuration. Error: " + e.Message + " Configuration: " + config);
                    }
                }
            }
            return streamConfig;
        }

        /// <summary>
        /// Writes the bytes described by subfileEntry to outputStream and describes them in
        /// subfileInfo. A missing named stream raises an exception after subfileInfo has already
        /// been assigned.
        /// </summary>
        public static void ParseSubfile(string partFilename, SubfileEntry subfileEntry,
            Stream seekableStream, Stream outputStream,
            out SubfileInfo subfileInfo)
        {
            
            
            // seekableStream must support seeking; it is rewound so both the plain copy and the
            // compound-file reader start at its beginning.
            seekableStream.Seek(0L, SeekOrigin.Begin);

            string filename = subfileEntry.Name;
            SubFileType fileType = subfileEntry.FileType;

            // the filename is returned base64 encoded so that the consumer needs no charset conversion
            var base64Filename = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(filename));

            // The flags are fixed at 0; the type and name come straight from the entry. Example:
            // the name "a.txt" is sent as "YS50eHQ=", the Base64 of its UTF-8 bytes.
            subfileInfo = new SubfileInfo
            {
                m_filename = base64Filename,
                m_subfileType = fileType,
                m_isPasswordProtected = 0,
                m_isContainer = 0,
                m_childDocument = 0
            };

            // Original-stream entries copy the whole input unchanged and never open it as a
            // compound file.
            if (subfileEntry.IsOriginalStream)
            {
                SubfileExtractor.CopyDataToStream(seekableStream, outputStream);
                return;
            }

            // Opened read-only, so nothing is written back to the input; the compound file and
            // every wrapper below are disposed when the copy returns.
            using (var compoundFile = new OpenMcdf.CompoundFile(
                seekableStream,
                OpenMcdf.CFSUpdateMode.ReadOnly,
                OpenMcdf.CFSConfiguration.SectorRecycle
            ))
            {
                // Ole10Native and OlePres offsets were recorded against a wrapper over the whole
                // stream. So these two branches first wrap the full stream, then cut the window
                // from Position with AttachmentSize bytes, the same call the parse path used.
                if (subfileEntry.StreamName.Equals(OLE10_NATIVE_STREAM_NAME))
                {
                    using (var nativeDataStream = CreateStreamWrapperForStreamName(compoundFile, OLE10_NATIVE_STREAM_NAME))
                    {
                        if (nativeDataStream == null)
                        {
                            throw new Exception("Parse error: could not get stream with name:" + OLE10_NATIVE_STREAM_NAME);
                        }

                        using (Stream dataWindow = nativeDataStream.CreateNewStreamWithParams(
                            subfileEntry.Position,
                            subfileEntry.AttachmentSize
                        ))
                        {
                            // Rewinds the new window so the copy starts at its first byte, which
                            // lies Position bytes into the named stream.
                            dataWindow.Seek(0L, SeekOrigin.Begin);
                            SubfileExtractor.CopyDataToStream(dataWindow, outputStream);
                            return;
                        }
                    }
                }
                else if (subfileEntry.StreamName.Equals(OLEPRES_STREAM_NAME)) {
                    OpenMcdf.CFStream cfStream;
                    if (!GetStream(subfileEntry.StreamName, compoundFile, out cfStream))
                    {
                        throw new Exception("Parse error: could not get stream with name:" + subfileEntry.StreamName);
                    }
                    using (StreamWrapper<OpenMcdf.CFStream> stream = new StreamWrapper<OpenMcdf.CFStream>(cfStream,
                        DataReaderHelper.ReadDataFromCFStream, 0, cfStream.Size))
                    {
                        using (Stream dataWindow = stream.CreateNewStreamWithParams(
                            subfileEntry.Position,
                            subfileEntry.AttachmentSize
                        ))
                        {
                            dataWindow.Seek(0L, SeekOrigin.Begin);
                            SubfileExtractor.CopyDataToStream(dataWindow, outputStream);
                            return;
                        }
                    }                    
                }                
                else
                {
                    // Any other stream name is wrapped directly with the stored coordinates;
                    // streams recorded by ParseStreams or the EPRINT case start at 0 and span the
                    // whole stream.
                    OpenMcdf.CFStream cfStream;
                    if (!GetStream(subfileEntry.StreamName, compoundFile, out cfStream))
                    {
                        throw new Exception("Parse error: could not get stream with name:" + subfileEntry.StreamName);
                    }
                    using (StreamWrapper<OpenMcdf.CFStream> stream = new StreamWrapper<OpenMcdf.CFStream>(cfStream,
                        DataReaderHelper.ReadDataFromCFStream, subfileEntry.Position, subfileEntry.AttachmentSize))
                    {
                        stream.Seek(0L, SeekOrigin.Begin);
                        SubfileExtractor.CopyDataToStream(stream, outputStream);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Parses the given CompoundFile to extract embedded contents.
        ///
        /// First it tries to check from the CompObj stream in the OLEEntry,
        /// whether it can find the type of the document. The CompObj stream
        /// name is used if known.
        ///
        /// Next it checks for an Ole10Native stream. If there is none, it
        /// iterates through the configured stream names and checks if the
        /// file contains a stream by the name.
        /// </summary>
        /// <returns> Enumerable object of StreamInfo. An empty enumerable is returned
        /// if no stream with a match is found.
        /// </returns>
        public static IEnumerable<StreamInfo> Parse(string filename, OpenMcdf.CompoundFile compoundFile, out bool shouldIncludeOriginal)
        {
            // CompObj takes precedence. When it names a type ParseCompObjStream handles, that
            // single result is returned and the Ole10Native and configured-stream checks are not
            // reached.
            OpenMcdf.CFStream compObjStream = compoundFile.RootStorage.TryGetStream(COMP_OBJ_STREAM_NAME);
            if (compObjStream != null)
            {
                StreamInfo streamInfo = ParseCompObjStream(filename, compObjStream, compoundFile);
                if (streamInfo != null)
                {
                    // An item was found, so the container is not emitted. If the item matches a
                    // skip signature, nothing is returned and the container is emitted instead.
                    shouldIncludeOriginal = false;
                    logger.LogMessage(LogLevel.FINEST, "Found stream suggested by CompObjStream");
                    if (ShouldSkipStream(streamInfo))
                    {
                        shouldIncludeOriginal = true;
                        return Enumerable.Empty<StreamInfo>();
                    }
                    return new List<StreamInfo> { streamInfo };
                }
            }

            // package created via an Ole10Native stream
            if (compoundFile.RootStorage.TryGetStream(OLE10_NATIVE_STREAM_NAME) != null)
            {
                // DecodeOle10Native returns null when the payload is skipped and throws when it is
                // malformed, so this path never falls through to ParseStreams.
                shouldIncludeOriginal = false;
                logger.LogMessage(LogLevel.FINEST, "Found Ole10NativeStream.");
                StreamInfo streamInfo = DecodeOle10Native(filename, compoundFile);
                if (streamInfo == null)
                {
                    shouldIncludeOriginal = true;
                    return Enumerable.Empty<StreamInfo>();
                }
                return new List<StreamInfo> { streamInfo };
            }
            // Reached when no Ole10Native stream exists and CompObj was absent or gave no result.
            return ParseStreams(filename, compoundFile, out shouldIncludeOriginal);
        }

        /// <summary>
        /// Walks the configurations in order and records each named stream that exists as a
        /// whole-stream StreamInfo. Configurations whose stream is absent are passed over whatever
        /// their flags. Example: with [A, continue=false] then [B, ...] and A present, B is never
        /// looked up; if A is absent, B is checked.
        /// </summary>
        private static List<StreamInfo> ParseStreams(string filename, OpenMcdf.CompoundFile compoundFile, out bool shouldIncludeOriginal)
        {
            shouldIncludeOriginal = false;
            List<StreamInfo> streamInfos = new List<StreamInfo>();
            foreach (StreamConfiguration config in streamConfigurations)
            {
                string streamName = config.StreamName;
                OpenMcdf.CFStream cfStream;
                if (GetStream(streamName, compoundFile, out cfStream))
                {
                    logger.LogMessage(LogLevel.FINEST, "Found Stream, Name: " + streamName);
                    // The wrapper is disposed at the end of this block; the StreamInfo keeps only
                    // the signature read in its constructor and the coordinates.
                    using (var wrapper = new StreamWrapper<OpenMcdf.CFStream>(cfStream, DataReaderHelper.ReadDataFromCFStream, 0, cfStream.Size))
                    {
                        StreamInfo streamInfo = new StreamInfo(filename, streamName, wrapper);
                        streamInfo.SetCoordinates(0, cfStream.Size);
                        // A skipped stream still applies its configuration's flags below, so it
                        // can stop the search or request the original.
                        if (ShouldSkipStream(streamInfo.Signature))
                        {
                            logger.LogMessage(LogLevel.FINEST, "Skipping stream, Name: " + streamName + " as it matched skip file signature");
                        }
                        else
                        {
                            logger.LogMessage(LogLevel.FINEST, "Added stream, Name: " + streamName + " to the list of outputs");
                            streamInfos.Add(streamInfo);
                        }
                    }
                    
                    // Any matched configuration asking for the original sets the flag, and none
                    // clears it again.
                    if (config.ShouldIncludeOriginal)
                    {
                        shouldIncludeOriginal = true;
                    }
                    if (!config.ShouldContinue)
                    {
                        break;
                    }
                }
            }
            // With no streams collected, the container itself is emitted, whatever the
            // configurations said.
            if (!streamInfos.Any())
            {
                shouldIncludeOriginal = true;
            }

            return streamInfos;
        }

        /// <summary>
        /// Returns null when the stream is missing, yields no item or matches a skip signature.
        /// Every exception, including the numbered format errors, is logged and rethrown wrapped,
        /// so callers of Parse see a failure rather than an empty result.
        /// </summary>
        private static StreamInfo DecodeOle10Native(string filename, OpenMcdf.CompoundFile compoundFile)
        {
            try
            {
                using (StreamWrapper<OpenMcdf.CFStream> nativeDataStream = CreateStreamWrapperForStreamName(compoundFile, OLE10_NATIVE_STREAM_NAME))
                {
                    if (nativeDataStream == null)
                    {
                        logger.LogMessage(LogLevel.WARNING, "Ole10Native stream not found");
                        return null;
                    }

                    StreamInfo info = ParseOle10NativePackage(nativeDataStream);
                    if (info != null && !ShouldSkipStream(info))
                    {
                        return info;
                    }
                    return null;
                }
            }
            catch (Exception e)
            {
                logger.LogMessage(LogLevel.WARNING, "There was an error parsing the Ole10Native stream. Error: " + e.Message);
                throw new Exception("Not a known Ole10Native stream", e);
            }
        }

        /// <summary>
        /// Chooses the data source by the CompObj ANSI user type: exact matches for the package and
        /// PBrush types, substring matches for the chart and equation types. Returns null for types
        /// it only logs and when the stream it needs is missing, so Parse falls back to the later
        /// checks.
        /// </summary>
        private static StreamInfo ParseCompObjStream(string filename, OpenMcdf.CFStream compObjStream, OpenMcdf.CompoundFile compoundFile)
        {
            CompObjStreamParser.CompObjStreamData data = CompObjStreamParser.Parse(compObjStream);
            if (ANSI_USER_TYPE_OLE_PACKAGE.Equals(data.AnsiUserType))
            {
                logger.LogMessage(LogLevel.FINER, "CompObjStream suggests data of type \"Ole Package\"");
                // case with an Ole10Native inside
                using (StreamWrapper<OpenMcdf.CFStream> nativeDataStream = CreateStreamWrapperForStreamName(compoundFile, OLE10_NATIVE_STREAM_NAME))
                {
                    if (nativeDataStream == null)
                    {
                        logger.LogMessage(LogLevel.WARNING, "Ole10Native stream not found within \"Ole Package\"");
                        return null;
                    }
                    // Format errors from the package parser propagate out of Parse unwrapped on
                    // this path, unlike the direct Ole10Native path.
                    return ParseOle10NativePackage(nativeDataStream);
                }
            }
            else if (ANSI_USER_TYPE_PBRUSH.Equals(data.AnsiUserType))
            {
                logger.LogMessage(LogLevel.FINER, "CompObjStream suggests data of type \"PBrush\"");
                // case with a PBrush saved image. Ole10Native holds the image right
                // after its size.
                using (StreamWrapper<OpenMcdf.CFStream> nativeDataStream = CreateStreamWrapperForStreamName(compoundFile, OLE10_NATIVE_STREAM_NAME))
                {
                    if (nativeDataStream == null)
                    {
                        logger.LogMessage(LogLevel.WARNING, "Ole10Native stream not found within \"PBrush\"");
                        return null;
                    }
                    using (var dataStream = new BinaryReader(nativeDataStream))
                    {
                        // Example: a 1004-byte stream whose leading size reads 1000 leaves 1000
                        // bytes, so the image window starts at offset 4 with length 1000; a size
                        // of 1001 fails check 4.
                        int remainingSizeToRead = (int)nativeDataStream.Length;
                        int nativeDataSize = (int)Utility.CheckSizeAndReadUInt32(dataStream, ref remainingSizeToRead);
                        // The UInt32 is cast to int, so a value of 0x80000000 or more turns
                        // negative and is rejected here, like a size larger than the remaining
                        // bytes.
                        if (nativeDataSize < 0 || remainingSizeToRead < nativeDataSize)
                        {
                            throw new UnknownOLE10NativeStreamException(4);
                        }

                        // dataStream.BaseStream is nativeDataStream, so Position is the offset
                        // within the Ole10Native stream, and SetCoordinates stores that same
                        // offset for ParseSubfile.
                        using (StreamWrapper<OpenMcdf.CFStream> imageStream = nativeDataStream.CreateNewStreamWithParams(
                            dataStream.BaseStream.Position,
                            nativeDataSize
                        ))
                        {
                            StreamInfo streamInfo = new StreamInfo(filename, OLE10_NATIVE_STREAM_NAME, imageStream);
                            streamInfo.SetCoordinates(dataStream.BaseStream.Position, nativeDataSize);
                            return streamInfo;
                        }
                    }                        
                }
            }
            else if (data.AnsiUserType.Contains(ANSI_USER_TYPE_GRAPH_CHART))
            {
                logger.LogMessage(LogLevel.FINER, "CompObjStream suggests data of type \"Microsoft Graph Chart\"");

                // case with a MS Graph chart object
                OpenMcdf.CFStream stream;
                // EPRINT is preferred and taken whole. OlePres is tried only when EPRINT is
                // absent, and if neither exists the method falls through to return null.
                if (GetStream(EPRINT_STREAM_NAME, compoundFile, out stream))
                {
                    using (StreamWrapper<OpenMcdf.CFStream> wrapper = new StreamWrapper<OpenMcdf.CFStream>(stream, DataReaderHelper.ReadDataFromCFStream, 0, stream.Size))
                    {
                        StreamInfo streamInfo = new StreamInfo(filename, EPRINT_STREAM_NAME, wrapper);
                        streamInfo.SetCoordinates(0, stream.Size);
                        return streamInfo;
                    }
                }
                if (GetStream(OLEPRES_STREAM_NAME, compoundFile, out stream))
                {
                    using (StreamWrapper<OpenMcdf.CFStream> wrapper = new StreamWrapper<OpenMcdf.CFStream>(stream, DataReaderHelper.ReadDataFromCFStream, 0, stream.Size))
                    {
                        using (var dataStream = new BinaryReader(wrapper))
                        {
                            int remainingSizeToRead = (int)wrapper.Length;
                            // Ten 32-bit header fields are read and discarded, so the payload
                            // starts at offset 40, with its length as counted down in
                            // remainingSizeToRead. Example: a 500-byte OlePres stream yields a
                            // window at 40 of 460 bytes.
                            Utility.CheckSizeAndReadUInt32(dataStream, ref remainingSizeToRead);
                            Utility.CheckSizeAndReadUInt32(dataStream, ref remainingSizeToRead);
                            Utility.CheckSizeAndReadUInt32(dataStream, ref remainingSizeToRead);
                            Utility.CheckSizeAndReadUInt32(dataStream, ref remainingSizeToRead);
                            Utility.CheckSizeAndReadUInt32(dataStream, ref remainingSizeToRead);
                            Utility.CheckSizeAndReadUInt32(dataStream, ref remainingSizeToRead);
                            Utility.CheckSizeAndReadUInt32(dataStream, ref remainingSizeToRead);
                            Utility.CheckSizeAndReadUInt32(dataStream, ref remainingSizeToRead);
                            Utility.CheckSizeAndReadUInt32(dataStream, ref remainingSizeToRead);
                            Utility.CheckSizeAndReadUInt32(dataStream, ref remainingSizeToRead);

                            using (StreamWrapper<OpenMcdf.CFStream> oleStreamWrapper = wrapper.CreateNewStreamWithParams(
                                dataStream.BaseStream.Position,
                                remainingSizeToRead
                            ))
                            {
                                StreamInfo streamInfo = new StreamInfo(filename, OLEPRES_STREAM_NAME, oleStreamWrapper);
                                streamInfo.SetCoordinates(dataStream.BaseStream.Position, remainingSizeToRead);
                                return streamInfo;
                            }
                        }
                    }
                }
            } else if (ANSI_USER_TYPE_PAKKET.Equals(data.AnsiUserType))
            {
                // Recognized but not extracted; like the other logging-only branches it returns
                // null, so Parse falls back to Ole10Native and the configured streams.
                logger.LogMessage(LogLevel.FINE, "CompObjStream suggests data of type \"Pakket\"");
            } else if (data.AnsiUserType.Contains(ANSI_USER_TYPE_EQUATION))
            {
                logger.LogMessage(LogLevel.FINE, "CompObjStream suggests data of type \"Equation\"");
            }
            else
            {
                logger.LogMessage(LogLevel.FINE, "CompObjStream doesn't understand the embedded object");
            }
            return null;
        }

        /// <summary>
        /// Parses the 'Ole10Native' directory entry and describes the embedded data it holds.
        /// Reference: [MS-OLEDS] v20140502 Object Linking and Embedding (OLE) Data Structures
        /// http://msdn.microsoft.com/en-us/library/dd942610.aspx
        /// </summary>
        /// <returns> StreamInfo of the embedded data </returns>
        private static StreamInfo ParseOle10NativePackage(StreamWrapper<OpenMcdf.CFStream> nativeDataStream)
        {
            BinaryReader dataStream = null;
            string filename = null;
            int dataSize = 0;

            using (dataStream = new BinaryReader(nativeDataStream))
            {
                try
                {
                    // Example: a 120-byte stream must begin with the value 116, the size of
                    // everything after those first four bytes; any other value is error 1.
                    int remainingSizeToRead = (int)nativeDataStream.Length;
                    // total native data size (4 bytes)
                    if (Utility.CheckSizeAndReadUInt32(dataStream, ref remainingSizeToRead) != nativeDataStream.Length - 4)
                    {
                        throw new UnknownOLE10NativeStreamException(1);
                    }

                    // marker - seems to be always 2 (2 bytes)
                    if (Utility.CheckSizeAndReadUInt16(dataStream, ref remainingSizeToRead) != PACKET_HEADER_SIGNATURE)
                    {
                        throw new UnknownOLE10NativeStreamException(2);
                    }
                    // null terminated filename, decoded with the configured subfile charset
                    filename = subfileEncoding.GetString(Utility.ReadNullTerminatedString(dataStream, ref remainingSizeToRead)).Trim('\0');
                    // string - original file location
                    Utility.ReadNullTerminatedAnsiString(dataStream, ref remainingSizeToRead);

                    // maker - seems to 0 0 3 0
                    if (Utility.CheckSizeAndReadUInt32(dataStream, ref remainingSizeToRead) != PACKET_HEADER_END)
                    {
                        throw new UnknownOLE10NativeStreamException(3);
                    }

                    // length of reference of actual data - seems to be 0
                    uint lengthOfReferenceString = Utility.CheckSizeAndReadUInt32(dataStream, ref remainingSizeToRead);
                    // the reference (ignored)
                    Utility.ReadAnsiStringOfLength(dataStream, lengthOfReferenceString, ref remainingSizeToRead);

                    // length of data
                    dataSize = (int)Utility.CheckSizeAndReadUInt32(dataStream, ref remainingSizeToRead);
                    // Same negative-cast and bounds check as for PBrush; when accepted, the reader
                    // sits on the first data byte, which becomes the window start.
                    if (dataSize < 0 || remainingSizeToRead < dataSize)
                    {
                        throw new UnknownOLE10NativeStreamException(4);
                    }
                    logger.LogMessage(LogLevel.FINEST, "Found Ole10NativeStream. Filename: " + filename);


                    // Peeks at the start of the data for the compound-file header. It reads that
                    // many bytes and seeks back, so the reader stays at the data start that the
                    // window below uses. A match is only logged and does not change the result.
                    if (remainingSizeToRead >= CFB_HEADER_SIGNATURE.Length) {
                        bool cfbFound = true;
                        byte[] signature = dataStream.ReadBytes(CFB_HEADER_SIGNATURE.Length);
                        dataStream.BaseStream.Seek(-CFB_HEADER_SIGNATURE.Length, SeekOrigin.Current);
                        for (int i = 0; i < CFB_HEADER_SIGNATURE.Length; i++)
                        {
                            if (signature[i] != CFB_HEADER_SIGNATURE[i])
                            {
                                cfbFound = false;
                                break;
                            }
                        }
                        if (cfbFound) {
                            logger.LogMessage(LogLevel.FINEST, "Found CFB in an Ole10NativeStream. Filename: " + filename);
                        }
                    }
                    

                }
                catch (ParseException e)
                {
                    // Numbered format errors keep their own type; any other exception is wrapped
                    // in a generic one.
                    throw e;
                }
                catch (Exception e)
                {
                    throw new Exception("Ole10Native stream parse error", e);
                }

                // data from this stream may just be bytes e.g. a BMP or some additional
                // information like a filename and the bytes of e.g. an PDF
                // we leave the data unspecified and return a general bytes + filename container
                using (StreamWrapper<OpenMcdf.CFStream> oleStreamWrapper = nativeDataStream.CreateNewStreamWithParams(
                    dataStream.BaseStream.Position,
                    dataSize
                ))
                {
                    // The StreamInfo reads the data's signature through this window, and
                    // SetCoordinates records the same offset and size for ParseSubfile.
                    StreamInfo streamInfo = new StreamInfo(filename, OLE10_NATIVE_STREAM_NAME, oleStreamWrapper);
                    streamInfo.SetCoordinates(dataStream.BaseStream.Position, dataSize);
                    return streamInfo;
                }
            }
        }

        /// <summary>
        /// Bool-returning form of TryGetStream: true with cfStream set when the root storage has a
        /// stream by that name, false with null otherwise. Only root-level streams are searched.
        /// </summary>
        private static bool GetStream(String streamName, OpenMcdf.CompoundFile compoundFile, out OpenMcdf.CFStream cfStream)
        {
            cfStream = compoundFile.RootStorage.TryGetStream(streamName);
            if (cfStream == null)
            {
                return false;
            }
            return true;
        }

        private static bool IsImageStream(byte[] signature)
        {
            // An empty image list means no stream counts as an image except WMF, which StreamInfo
            // tests separately.
            if (imageSignatures.Count <= 0)
            {
                return false;
            }
            return Utility.DoesSignatureMatch(imageSignatures, signature);
        }

        private static bool IsWMFStream(byte[] signature)
        {
            // Wraps the single WMF signature in a list so the same matcher as for configured
            // signatures can be used.
            var wmfSigs = new List<byte[]>();
            wmfSigs.Add(WMF_SIGNATURE);
            return Utility.DoesSignatureMatch(wmfSigs, signature);
        }

        private static bool ShouldSkipStream(byte[] signature)
        {
            // With no skip signatures configured, nothing is skipped.
            if (skipSubFilesWithSignatures.Count <= 0)
            {
                return false;
            }
            return Utility.DoesSignatureMatch(skipSubFilesWithSignatures, signature);
        }
        private static bool ShouldSkipStream(StreamInfo streamInfo)
        {
            return ShouldSkipStream(streamInfo.Signature);
        }

        /// <summary>
        /// Returns null when the root storage has no such stream; otherwise a wrapper over the
        /// whole stream, which the caller owns and disposes.
        /// </summary>
        private static StreamWrapper<OpenMcdf.CFStream> CreateStreamWrapperForStreamName(OpenMcdf.CompoundFile compoundFile, string streamName)
        {
            OpenMcdf.CFStream cfStream =
                compoundFile.RootStorage.TryGetStream(streamName);
            if (cfStream != null)
            {
                    logger.LogMessage(LogLevel.FINEST, "Found Stream: ." + streamName);
                    return new StreamWrapper<OpenMcdf.CFStream>(cfStream, DataReaderHelper.ReadDataFromCFStream, 0, cfStream.Size);
            }
            return null;
        }

        /// <summary>
        /// Case-insensitive, so "SHIFT_JISX0213" also maps to "shift_jis"; names not listed pass
        /// through unchanged to Encoding.GetEncoding.
        /// </summary>
        private static readonly Dictionary<string, string>  nativeToManagedCharset = 
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {{"shift_jisx0213", "shift_jis"}};

        private static string GetManagedCharsetEquivalent(string nativeCharset)
        {
            if (nativeToManagedCharset.ContainsKey(nativeCharset))
            {
                return nativeToManagedCharset[nativeCharset];
            }
            return nativeCharset;
        }

        /// <summary>
        /// Compared with the first bytes of an Ole10Native payload; a match is only logged.
        /// </summary>
        private static byte[] CFB_HEADER_SIGNATURE = { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };
        /// <summary>
        /// Its length is one of the inputs to maxSignatureLength, so every signature read is long
        /// enough to test it.
        /// </summary>
        private static byte[] WMF_SIGNATURE = { 0xD7, 0xCD, 0xC6, 0x9A };


        /// <summary>
        /// Expected value of the 16-bit marker after the total size in an Ole10Native stream; any
        /// other value is error 2.
        /// </summary>
        private const int PACKET_HEADER_SIGNATURE = 0x0002;
        private const int PACKET_HEADER_END = 0x00030000; // 0x00, 0x00, 0x03, 0x00
        /// <summary>
        /// Stream names include their leading control character and are looked up exactly as
        /// written.
        /// </summary>
        private const string OLE10_NATIVE_STREAM_NAME = "\u0001Ole10Native";
        private const string EQUATION_NATIVE_STREAM_NAME = "Equation Native";
        private const string COMP_OBJ_STREAM_NAME = "\u0001CompObj";
        private const string EPRINT_STREAM_NAME = "\u0003EPRINT";
        private const string OLEPRES_STREAM_NAME = "\u0002OlePres000";
        /// <summary>
        /// Compared with the CompObj ANSI user type. The package, PBrush and Pakket names must
        /// match exactly, while the chart and equation names match as substrings.
        /// </summary>
        private const string ANSI_USER_TYPE_OLE_PACKAGE = "OLE Package";
        private const string ANSI_USER_TYPE_PBRUSH = "PBrush";
        private const string ANSI_USER_TYPE_GRAPH_CHART = "Graph Chart";
        private const string ANSI_USER_TYPE_PAKKET = "Pakket";
        private const string ANSI_USER_TYPE_EQUATION = "Equation";

        /// <summary>
        /// Set by Initialize and shared by every call; null until then.
        /// </summary>
        private static List<StreamConfiguration> streamConfigurations;
        private static List<byte[]> skipSubFilesWithSignatures;
        private static List<byte[]> imageSignatures;

        /// <summary>
        /// Longest skip and image signatures reported by Utility.TokenizeSignatures;
        /// maxSignatureLength is the largest of these and the WMF length.
        /// </summary>
        private static int maxSkipSignatureLength = 0;
        private static int maxImageSignatureLength = 0;
        private static int maxSignatureLength = 0;

        /// <summary>
        /// Decodes Ole10Native file names; resolved in Initialize from the configured charset.
        /// </summary>
        private static System.Text.Encoding subfileEncoding;

        /// <summary>
        /// Used by nearly every method, so Initialize must run before Parse or ParseSubfile.
        /// </summary>
        private static ILogger logger;
    }
}
