using System;
using System.IO;
using System.Text;

namespace OfficeOpenXMLContentExtractor
{
    /// <summary>
    /// Collects extracted text and writes it to the output stream in the output encoding (no byte
    /// order mark) each time more than the given number of characters is buffered, and on
    /// FlushToOutputStream. Throws InterruptedException once the output stream takes no more.
    /// </summary>
    public class FormattingStringBuilder
    {
        private readonly Stream outputStream;
        private readonly Encoder encoder;
        private readonly long maxBufferLength;
        private readonly StringBuilder buffer = new StringBuilder();
        // True at the start and after a line break, so AppendNewLine never writes two in a row.
        private bool atLineStart = true;

        public FormattingStringBuilder(Stream outputStream, ManagedSPI.Encoding outputEncoding, long maxBufferLength)
        {
            this.outputStream = outputStream;
            this.maxBufferLength = maxBufferLength;
            // Any value other than UTF8 or UTF32 writes UTF-16 little-endian, as
            // TextExtractor.WriteOutputStream does.
            System.Text.Encoding encoding = outputEncoding == ManagedSPI.Encoding.UTF8 ? System.Text.Encoding.UTF8
                : outputEncoding == ManagedSPI.Encoding.UTF32 ? System.Text.Encoding.UTF32
                : System.Text.Encoding.Unicode;
            // A stateful encoder keeps a surrogate pair split between two flushes whole.
            encoder = encoding.GetEncoder();
        }

        public void Append(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            buffer.Append(text);
            atLineStart = text[text.Length - 1] == '\n';
            FlushIfFull();
        }

        public void Append(char character)
        {
            buffer.Append(character);
            atLineStart = character == '\n';
            FlushIfFull();
        }

        /// <summary>
        /// Adds a line break unless the text already ends with one.
        /// </summary>
        public void AppendNewLine()
        {
            if (!atLineStart)
            {
                Append(Environment.NewLine);
            }
        }

        public void FlushToOutputStream()
        {
            Write(true);
        }

        private void FlushIfFull()
        {
            if (buffer.Length > maxBufferLength)
            {
                Write(false);
            }
        }

        private void Write(bool final)
        {
            if (!outputStream.CanWrite)
            {
                throw new InterruptedException("The output stream takes no more text");
            }
            char[] chars = buffer.ToString().ToCharArray();
            buffer.Clear();
            byte[] bytes = new byte[encoder.GetByteCount(chars, 0, chars.Length, final)];
            int count = encoder.GetBytes(chars, 0, chars.Length, bytes, 0, final);
            outputStream.Write(bytes, 0, count);
        }
    }
}
