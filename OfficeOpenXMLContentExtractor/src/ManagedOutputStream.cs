using System;
using System.IO;
using System.Runtime.InteropServices;
using OfficeOpenXMLContentExtractor.ManagedSPI;

namespace OfficeOpenXMLContentExtractor
{
    /// <summary>
    /// A write-only, seekable stream over the host's output stream callbacks. CanWrite asks the
    /// host, which answers false once its output limit is reached.
    /// </summary>
    public class ManagedOutputStream : Stream
    {
        private readonly IntPtr context;
        private readonly WriteDelegateOutputStream write;
        private readonly SeekDelegateOutputStream seek;
        private readonly TellDelegateOutputStream tell;
        private readonly CanWriteDelegateOutputStream canWrite;

        public ManagedOutputStream(IntPtr outputStreamPtr)
        {
            var outputStream = Marshal.PtrToStructure<PluginOutputStream>(outputStreamPtr);
            context = outputStream.m_context;
            write = Marshal.GetDelegateForFunctionPointer<WriteDelegateOutputStream>(outputStream.m_fpWrite);
            seek = Marshal.GetDelegateForFunctionPointer<SeekDelegateOutputStream>(outputStream.m_fpSeek);
            tell = Marshal.GetDelegateForFunctionPointer<TellDelegateOutputStream>(outputStream.m_fpTell);
            canWrite = Marshal.GetDelegateForFunctionPointer<CanWriteDelegateOutputStream>(outputStream.m_fpCanWrite);
        }

        /// <summary>
        /// Set when the request timed out, so that the worker still writing stops at its next write.
        /// </summary>
        public bool Canceled { get; set; }

        public override bool CanRead => false;
        public override bool CanSeek => true;
        public override bool CanWrite => canWrite(context);

        public override long Length
        {
            get
            {
                int position = tell(context);
                int length = seek(context, 0, (int)SeekOrigin.End);
                seek(context, position, (int)SeekOrigin.Begin);
                return length;
            }
        }

        public override long Position
        {
            get => tell(context);
            set => seek(context, value, (int)SeekOrigin.Begin);
        }

        /// <summary>
        /// Writes count bytes from native or pinned memory.
        /// </summary>
        public void Write(IntPtr buffer, int count)
        {
            if (Canceled)
            {
                throw new OperationCanceledException("Output stream canceled");
            }
            write(context, buffer, count);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            GCHandle handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            try
            {
                Write(IntPtr.Add(handle.AddrOfPinnedObject(), offset), count);
            }
            finally
            {
                handle.Free();
            }
        }

        public override long Seek(long offset, SeekOrigin origin) => seek(context, offset, (int)origin);

        public override void Flush()
        {
        }

        public override void SetLength(long value) => throw new NotSupportedException();

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
