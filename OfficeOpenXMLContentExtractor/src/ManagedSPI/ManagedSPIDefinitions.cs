using System;
using System.Runtime.InteropServices;

namespace OfficeOpenXMLContentExtractor.ManagedSPI
{

/// <summary>
/// Specifies the text encoding for the extracted text.
/// The following pair of representations are the same:
/// (1) .NET: System.Text.Encoding.XXXX
/// (2) C++: byte const*bytes = ...; size_t = size_in_bytes;
///         std::wstring decoded = ID::Impl::DecodeText(bytes, size_in_bytes, Encoding::XXXX);
/// </summary>
/// 
public enum Encoding
{
    /// <summary>
    /// The numeric order of members is shared with native code, so new members must be appended
    /// rather than inserted.
    /// </summary>
    UTF8,
    UTF16,
    UTF32
};

/// <summary>
/// Identifies an error occurred while extracting text. Useful for indicating errors to the app and, through
/// it, the user.
/// </summary>
/// 
public enum ErrorCode
{
    /// <summary>
    /// Numeric values are what cross the native boundary: 0 is success and each later member is one
    /// more than the one before.
    /// </summary>
    STATUS_SUCCESS = 0,
    STATUS_UNSUPPORTED_TYPE,
    STATUS_INVALID_PACKAGE,
    STATUS_UNKWON_ERROR,
    STATUS_INVALID_PARAMETER,
    STATUS_TIMED_OUT,

    Success = STATUS_SUCCESS,
    FileTypeMismatch = STATUS_UNSUPPORTED_TYPE,
    CorruptFileOrPassword = STATUS_INVALID_PACKAGE,
    InternalError = STATUS_UNKWON_ERROR,
    MissingFile = STATUS_INVALID_PARAMETER,
    Timeout = STATUS_TIMED_OUT,
};

    /// <summary>
    /// Determines whether subfiles of certain types will be extracted.
    /// If a type is marked as false, subfiles of that type will not be extracted.
    /// </summary>
    /// 
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
public struct ImageExtractionOptions
{
    /// <summary>
    /// Determines whether images will be extracted.
    /// </summary>
    /// 
    [MarshalAs(UnmanagedType.I1)]
    public bool m_ShouldExtractImages;
    /// <summary>
    /// Determines whether emf/wmf images will be extracted.
    /// m_ShouldExtractImages must be marked as true for emf/wmf images to be extracted.
    /// </summary>
    /// 
    [MarshalAs(UnmanagedType.I1)]
    public bool m_ShouldExtractEmfWmf;
    /// <summary>
    /// Determines the maximum number of images in a file that can be extracted.
    /// </summary>
    /// 
    public int m_MaxNumImagesToExtract;
};

/// <summary>
/// Logging levels, ordered from the most to the least verbose.
/// </summary>
/// 
public enum LogLevel
{
    /// <summary>
    /// Ordered from most to least verbose, so a higher numeric value is a more severe level.
    /// </summary>
    FINEST, FINER, FINE,
    INFO, ADMIN,
    WARNING,
    SEVERE
};

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
public struct Logger
{
    /// <summary>
    /// Opaque native context pointer, passed back unchanged as the first argument of the logging
    /// callback.
    /// </summary>
    public IntPtr m_context;    // Logger context (instance logger object)
    public IntPtr m_fpLogMessage;    // Function pointer logging
};

/// <summary>
/// Structures used to extract metadata, that allow to exchange information between the x86 SPI plugin and the
/// text extraction managed C# code.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
public struct Metadata
{
    /// <summary>
    /// Always marshalled as exactly 64 pointer slots; m_count gives how many are filled and must
    /// not exceed 64.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
    public IntPtr[] m_metadataEntry;
    public int m_count;
};

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
public struct MetadataEntry
{
    public IntPtr m_key;
    public IntPtr m_value;
};

/// <summary>
/// Defines the types of documents or packages that the plugin is expected to support.
/// </summary>
/// 
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
public struct DocumentType
{
    /// <summary>
    /// Marshalled as a fixed inline buffer of 39 UTF-16 characters including the terminator, so
    /// longer type names are truncated.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 39)]
    public String m_documentType;
    /// <summary>
    /// Int flags rather than bools so each field keeps a fixed four-byte native layout.
    /// </summary>
    public int m_isEncrypted;
    public int m_isContainer;
};

/// <summary>
/// Structure that allow to exchange configuration information between the x86 SPI plugin and the
/// text extraction managed C# code. Two scenarios are supported, where one configuration struct is
/// passed in (i.e. when extracting text from the the main file), and the other is more general in that
/// it supports the case of multiple configurations being passed in. (i.e. when extracting the text from
/// an encapsulated document).
/// </summary>
/// 
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
public struct PluginConfiguration
{
    /// <summary>
    /// Each string is an inline fixed-size UTF-16 buffer whose size counts the terminator; 2048
    /// characters occupy 4096 bytes of the struct.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2048)]
    /// <summary>
    /// String nested encapsulated formats stream configuration (e.g. "PDF,XPS").
    /// </summary>
    public String m_streamConfiguration;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2048)]
    public String m_skipSubFilesWithSignatures;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2048)]
    public String m_imageSignatures;
    /// <summary>
    /// Timeout and heap threshold arrive as text and must be parsed by the consumer.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public String m_timeout;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public String m_heapThreshold;
    /// <summary>
    /// Eight characters including the terminator leave room for seven, enough for names such as
    /// "UTF-16".
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)]
    public String m_outputEncoding;
};

/// <summary>
/// Represents the operations for an input byte stream that can be stored in a file system, a database,
/// a network or any external source.
/// This struct will be instantiated by the SPI and passed to Java to store a reference to the C# object. C# will store the returned reference locally and pass it back to the SPI when needed.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
public struct PluginInputStream
{
    /// <summary>
    /// Function pointers are invoked through the matching delegates below with m_context as the
    /// stream argument.
    /// </summary>
    public IntPtr m_context;     // Input stream context (instance of InputStream object)
    public IntPtr m_fpRead;      // Function pointer for Read operation
    public IntPtr m_fpSeek;      // Function pointer for Seek operation
    public IntPtr m_fpTell;      // Function pointer for Tell operation
};


/// <summary>
/// Represents the operations for an output byte stream that can be stored in a file system, a database,
/// a network or any external source.
/// This struct will be instantiated by the SPI and passed to Java to store a reference to the C# object. C# will store the returned reference locally and pass it back to the SPI when needed.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
public struct PluginOutputStream
{
    public IntPtr m_context;    // Output stream context (instance of OutputStream object)
    public IntPtr m_fpWrite;    // Function pointer for Write operation
    public IntPtr m_fpSeek;     // Function pointer for Seek operation
    public IntPtr m_fpTell;     // Function pointer for Tell operation
    public IntPtr m_fpCanWrite;    // Function pointer for CanWrite operation
}

/// <summary>
/// Read a sequence of bytes from this input stream into a byte buffer.
/// </summary>
/// <param name="stream">Plugin input stream.</param>
/// <param name="buffer">The destination byte buffer.</param>
/// <param name="size">The number of bytes to be read from this input stream into the given buffer.</param>
/// <returns>The number of bytes read from the stream.</returns>
/// 
internal delegate int ReadDelegateInputStream(IntPtr stream, IntPtr buffer, int size);

/// <summary>
/// Seek to position in the stream.
/// <returns>Seek position of the stream.</returns>
/// <exception cref="System.IO::IOException">- if an I/O error occurs.</exception>
/// </summary>
/// <param name="stream">Plugin input stream.</param>
/// 
internal delegate long SeekDelegateInputStream(IntPtr stream, long offset, int origin);

/// <summary>
/// Returns the current offset in this stream.
/// <returns>The current offset value, measured in bytes from the beginning of the stream.</returns>
/// </summary>
/// 
internal delegate long TellDelegateInputStream(IntPtr stream);

/// <summary>
/// The output-stream seek and tell delegates return int, while the input-stream ones return long.
/// </summary>
internal delegate int WriteDelegateOutputStream(IntPtr stream, IntPtr buffer, int size);

internal delegate int SeekDelegateOutputStream(IntPtr stream, long offset, int origin);

internal delegate int TellDelegateOutputStream(IntPtr stream);

/// <summary>
/// Delegate to function that log messages.
/// </summary>
/// 
internal delegate int LogMessageDelegate(IntPtr logger, LogLevel level, IntPtr message, IntPtr sourceFile, int lineNumber);

/// <summary>
/// A bool return is marshalled by default as a four-byte Win32 BOOL.
/// </summary>
internal delegate bool CanWriteDelegateOutputStream(IntPtr stream);

/// <summary>
/// Enumerations for the valid subfile types.
/// </summary>
/// 
public enum SubFileType
{
    /// <summary>
    /// Numeric values are shared with native code; the order must not change.
    /// </summary>
    MAIN_FILE,
    ENCAPSULATED,
    OLE,
    FOLDER,
    PICTURE,
};

/// <summary>
/// Structures used to represent extracted subfile information
/// </summary>
/// 
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
public struct SubfileInfo
{
    /// <summary>
    /// Inline buffer of 1024 UTF-16 characters including the terminator, so longer file names are
    /// truncated.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
    public String m_filename;
    public SubFileType m_subfileType;
    /// <summary>
    /// Held as int so the native layout has a fixed four-byte field; zero means false.
    /// </summary>
    public int m_isPasswordProtected; // actually a C# bool (size = 1) but would be
                                      // aligned to max = sizeof(m_default_charset), so = an int here
    public int m_isContainer;
    public int m_childDocument;    // actually a C# bool (size = 1) but would be
                                   // aligned to max = sizeof(m_default_charset), so = an int here
                                   // Because bit alignment matters for struct over PInvoke
};

/// <summary>
/// Extraction options when extracting subfiles.
/// </summary>
/// 
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
public struct SubfileExtractionOptions
{
    /// <summary>
    /// Specifies the charset that will be used to decode text in text subfiles like Excel csv.
    /// Default is UTF-8
    /// </summary>
    /// 
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 39)]
    public String m_defaultCharsetForSubfiles;
};

/// <summary>
/// Structures used to represent extraction options.
/// </summary>
/// 
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
public struct TextExtractionEncoding
{
    /// <summary>
    /// Marshalled as the enum's underlying int: 0 is UTF8, 1 is UTF16, 2 is UTF32.
    /// </summary>
    public Encoding m_outputTextCharSet;
};

/// <summary>
/// Extraction options for controlling text extraction behavior
/// </summary>
/// 
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
public struct TextExtractionOptions
{
    /// <summary>
    /// When set to true, specifies that hidden text will be extracted. 
    /// When set to false, specifies that hidden text will not be extracted.
    /// Note that when setting m_ExtractHiddenText to true, you should also
    /// create a new IncludeHiddenText document settings into document:
    ///          settings.InsertAfter(new IncludeHiddenText(), settings.Elements<Compatibility>().First());
    /// To show the hidden characters in Office documentation.
    /// </summary>
    /// 
    [MarshalAs(UnmanagedType.I1)]
    public Boolean m_ExtractHiddenText;
    /// <summary>
    /// When set to true, specifies that not accepted revisions 
    /// (tracked changes: insert, delete, style changes, etc.) will be extracted.
    /// Set this property to false in the following cases:
    ///     (1) To force that only accepted revisions in the document will be extracted.
    ///     (2) When the modifications have been applied already and extracting tracking
    ///     changes will be redundant.
    /// </summary>
    [MarshalAs(UnmanagedType.I1)]
    public Boolean m_ExtractTrackedChanges;
    /// <summary>
    /// When set to true, specifies that text present on headers will be extracted. 
    /// </summary>
    [MarshalAs(UnmanagedType.I1)]
    public Boolean m_ExtractHeaders;
    /// <summary>
    /// When set to true, specifies that text present on footers will be extracted. 
    /// </summary>
    [MarshalAs(UnmanagedType.I1)]
    public Boolean m_ExtractFooters;
    /// <summary>
    /// When set to true, specifies that text present on comments will be extracted. 
    /// </summary>
    [MarshalAs(UnmanagedType.I1)]
    public Boolean m_ExtractComments;
    /// <summary>
    /// When set to true, specifies that text present on the glossary will be extracted. 
    /// </summary>
    [MarshalAs(UnmanagedType.I1)]
    public Boolean m_ExtractGlossary;
    /// <summary>
    /// When set to true, specifies that text present on footnotes and endnotes will be extracted. 
    /// </summary>
    [MarshalAs(UnmanagedType.I1)]
    public Boolean m_ExtractNotes;
};

}
