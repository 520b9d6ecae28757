using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using OfficeOpenXMLContentExtractor.ManagedSPI;

namespace OfficeOpenXMLContentExtractor.Example
{
    /// <summary>
    /// Does the native host's part: binds the plug-in's private static entry points by name, keeps
    /// the structs in native memory and hands over callbacks for the streams and the logger.
    /// </summary>
    public sealed unsafe class PluginHost : IDisposable
    {
        private static readonly Type Plugin = typeof(PluginContext).Assembly.GetType("OfficeOpenXMLContentExtractor.OfficeOpenXMLExtractor");

        // The streams handed over as callback contexts, and the native blocks, live as long as the
        // host, as a native host's would.
        private readonly List<GCHandle> contexts = new List<GCHandle>();
        private readonly List<IntPtr> blocks = new List<IntPtr>();
        private readonly IntPtr contextPtr;
        private IntPtr metadataPtr;

        public PluginHost()
        {
            contextPtr = Alloc(sizeof(long));
        }

        public static T Bind<T>(string entryPoint) where T : Delegate =>
            Plugin.GetMethod(entryPoint, BindingFlags.NonPublic | BindingFlags.Static).CreateDelegate<T>();

        /// <summary>
        /// The name the plug-in gives a returned code (Success, Timeout, ...).
        /// </summary>
        public static string CodeName(int code) =>
            Enum.GetNames<ErrorCode>().First(name => !name.StartsWith("STATUS_") && (int)Enum.Parse<ErrorCode>(name) == code);

        public void Initialize(TextExtractionOptions textOptions, ImageExtractionOptions imageOptions, PluginConfiguration configuration, string subfileCharset = "UTF-8")
        {
            var logger = new Logger { m_fpLogMessage = (IntPtr)(delegate* unmanaged<IntPtr, LogLevel, IntPtr, IntPtr, int, int>)&Log };
            var subfileOptions = new SubfileExtractionOptions { m_defaultCharsetForSubfiles = subfileCharset };
            Bind<Action<IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr>>("Initialize")(
                Struct(logger), Struct(textOptions), Struct(imageOptions), Struct(subfileOptions), Struct(configuration), contextPtr);
        }

        public int UpdatePluginConfiguration(ImageExtractionOptions imageOptions) =>
            Bind<Func<IntPtr, IntPtr, int>>("UpdatePluginConfiguration")(contextPtr, Struct(imageOptions));

        public int DetectType(Stream input, out DocumentType docType)
        {
            IntPtr docTypePtr = Struct(new DocumentType());
            int result = Bind<Func<IntPtr, IntPtr, IntPtr, int>>("DetectTypeFromStream")(contextPtr, Input(input), docTypePtr);
            docType = Marshal.PtrToStructure<DocumentType>(docTypePtr);
            return result;
        }

        /// <summary>
        /// Extracts the text, decoded with the encoding the plug-in reports. The output stream
        /// takes no more once maxBytes are written.
        /// </summary>
        public int ExtractText(DocumentType docType, TextExtractionOptions textOptions, Stream input, out string text, long maxBytes = long.MaxValue)
        {
            var output = new MemoryStream();
            IntPtr encodingPtr = Struct(new TextExtractionEncoding());
            int result = Bind<Func<IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, int>>("ExtractTextStreamToStream")(
                contextPtr, Struct(docType), Struct(textOptions), Input(input), Output(output, maxBytes), encodingPtr);
            System.Text.Encoding encoding = Marshal.PtrToStructure<TextExtractionEncoding>(encodingPtr).m_outputTextCharSet switch
            {
                Encoding.UTF8 => System.Text.Encoding.UTF8,
                Encoding.UTF32 => System.Text.Encoding.UTF32,
                _ => System.Text.Encoding.Unicode
            };
            text = encoding.GetString(output.ToArray());
            return result;
        }

        public int StartExtraction(DocumentType docType, Stream input, out long session, out int subfileCount)
        {
            IntPtr sessionPtr = Alloc(sizeof(long));
            IntPtr countPtr = Alloc(sizeof(int));
            int result = Bind<Func<IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, int>>("StartExtractionFromStream")(
                contextPtr, Input(input), Struct(docType), sessionPtr, countPtr);
            session = Marshal.ReadInt64(sessionPtr);
            subfileCount = Marshal.ReadInt32(countPtr);
            return result;
        }

        public int ExtractSubFile(long session, int index, out SubfileInfo info, out byte[] data)
        {
            var output = new MemoryStream();
            IntPtr infoPtr = Struct(new SubfileInfo());
            int result = Bind<Func<IntPtr, IntPtr, int, IntPtr, IntPtr, int>>("ExtractSubFileToStream")(
                contextPtr, Session(session), index, Output(output, long.MaxValue), infoPtr);
            info = Marshal.PtrToStructure<SubfileInfo>(infoPtr);
            data = output.ToArray();
            return result;
        }

        public int EndExtraction(long session) =>
            Bind<Func<IntPtr, IntPtr, int>>("EndExtraction")(contextPtr, Session(session));

        public int ExtractMetadata(DocumentType docType, Stream input, out Dictionary<string, string> metadata)
        {
            metadataPtr = Alloc(Marshal.SizeOf<Metadata>());
            Marshal.StructureToPtr(new Metadata { m_metadataEntry = new IntPtr[64] }, metadataPtr, false);
            int result = Bind<Func<IntPtr, IntPtr, IntPtr, IntPtr, int>>("ExtractMetadataFromStream")(contextPtr, Struct(docType), Input(input), metadataPtr);
            var native = Marshal.PtrToStructure<Metadata>(metadataPtr);
            metadata = new Dictionary<string, string>();
            for (int i = 0; i < native.m_count; i++)
            {
                var entry = Marshal.PtrToStructure<MetadataEntry>(native.m_metadataEntry[i]);
                metadata[Marshal.PtrToStringUTF8(entry.m_key)] = Marshal.PtrToStringUTF8(entry.m_value);
            }
            return result;
        }

        public int FreeMetadata() =>
            Bind<Func<IntPtr, IntPtr, int>>("FreeMetadata")(contextPtr, metadataPtr);

        public void Dispose()
        {
            blocks.ForEach(Marshal.FreeHGlobal);
            blocks.Clear();
            contexts.ForEach(handle => handle.Free());
            contexts.Clear();
        }

        private IntPtr Input(Stream input) => Struct(new PluginInputStream
        {
            m_context = Context(input),
            m_fpRead = (IntPtr)(delegate* unmanaged<IntPtr, IntPtr, int, int>)&Read,
            m_fpSeek = (IntPtr)(delegate* unmanaged<IntPtr, long, int, long>)&SeekInput,
            m_fpTell = (IntPtr)(delegate* unmanaged<IntPtr, long>)&TellInput
        });

        private IntPtr Output(MemoryStream output, long maxBytes) => Struct(new PluginOutputStream
        {
            m_context = Context(new LimitedOutput { Buffer = output, MaxBytes = maxBytes }),
            m_fpWrite = (IntPtr)(delegate* unmanaged<IntPtr, IntPtr, int, int>)&Write,
            m_fpSeek = (IntPtr)(delegate* unmanaged<IntPtr, long, int, int>)&SeekOutput,
            m_fpTell = (IntPtr)(delegate* unmanaged<IntPtr, int>)&TellOutput,
            m_fpCanWrite = (IntPtr)(delegate* unmanaged<IntPtr, int>)&CanWrite
        });

        private sealed class LimitedOutput
        {
            public MemoryStream Buffer;
            public long MaxBytes;
        }

        private static T From<T>(IntPtr context) => (T)GCHandle.FromIntPtr(context).Target;

        [UnmanagedCallersOnly]
        private static int Log(IntPtr logger, LogLevel level, IntPtr message, IntPtr sourceFile, int lineNumber)
        {
            Console.Error.WriteLine(level + ": " + Marshal.PtrToStringUni(message));
            return 0;
        }

        [UnmanagedCallersOnly]
        private static int Read(IntPtr stream, IntPtr buffer, int size) => From<Stream>(stream).Read(new Span<byte>((void*)buffer, size));

        [UnmanagedCallersOnly]
        private static long SeekInput(IntPtr stream, long offset, int origin) => From<Stream>(stream).Seek(offset, (SeekOrigin)origin);

        [UnmanagedCallersOnly]
        private static long TellInput(IntPtr stream) => From<Stream>(stream).Position;

        [UnmanagedCallersOnly]
        private static int Write(IntPtr stream, IntPtr buffer, int size)
        {
            From<LimitedOutput>(stream).Buffer.Write(new ReadOnlySpan<byte>((void*)buffer, size));
            return size;
        }

        [UnmanagedCallersOnly]
        private static int SeekOutput(IntPtr stream, long offset, int origin) => (int)From<LimitedOutput>(stream).Buffer.Seek(offset, (SeekOrigin)origin);

        [UnmanagedCallersOnly]
        private static int TellOutput(IntPtr stream) => (int)From<LimitedOutput>(stream).Buffer.Position;

        // The host's output limit: it takes no more once MaxBytes are written.
        [UnmanagedCallersOnly]
        private static int CanWrite(IntPtr stream)
        {
            LimitedOutput output = From<LimitedOutput>(stream);
            return output.Buffer.Length < output.MaxBytes ? 1 : 0;
        }

        private IntPtr Context(object target)
        {
            GCHandle handle = GCHandle.Alloc(target);
            contexts.Add(handle);
            return GCHandle.ToIntPtr(handle);
        }

        private IntPtr Session(long session)
        {
            IntPtr sessionPtr = Alloc(sizeof(long));
            Marshal.WriteInt64(sessionPtr, session);
            return sessionPtr;
        }

        private IntPtr Struct<T>(T value) where T : struct
        {
            IntPtr ptr = Alloc(Marshal.SizeOf<T>());
            Marshal.StructureToPtr(value, ptr, false);
            return ptr;
        }

        private IntPtr Alloc(int size)
        {
            IntPtr ptr = Marshal.AllocHGlobal(size);
            blocks.Add(ptr);
            return ptr;
        }
    }
}
