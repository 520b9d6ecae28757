/*
 * Static helpers for reading binary records through a BinaryReader against a byte budget the
 * caller owns, plus helpers for buffering a stream and matching leading bytes against configured
 * signatures. Each reader takes the budget by ref and lowers it by the bytes it consumes, so one
 * counter can be passed through successive calls that cover a single record. Each reader throws
 * "Insufficient data" once the budget would go negative. TokenizeSignatures builds the signature
 * list that DoesSignatureMatch compares against the start of a buffer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.XPath;

namespace OfficeOpenXMLContentExtractor
{
	public static class Utility
	{
		public static UInt32 CheckSizeAndReadUInt32(BinaryReader binaryReader, ref int remainingDataSize)
		{
			if (remainingDataSize < sizeof(UInt32))
			{
				throw new Exception("Insufficient data");
			}

			var data = binaryReader.ReadUInt32();
			remainingDataSize -= sizeof(UInt32);
			return data;
		}

		public static UInt16 CheckSizeAndReadUInt16(BinaryReader binaryReader, ref int remainingDataSize)
		{
			if (remainingDataSize < sizeof(UInt16))
			{
				throw new Exception("Insufficient data");
			}

			var data = binaryReader.ReadUInt16();
			remainingDataSize -= sizeof(UInt16);
			return data;
		}

		/// <summary>
		/// Each byte becomes one char by its numeric value. The check runs after each read, so
		/// length 3 with a budget of 2 reads the third byte, drops the budget to -1, and then
		/// throws.
		/// </summary>
		public static string ReadAnsiStringOfLength(BinaryReader binaryReader, UInt32 length, ref int remainingDataSize)
		{
			if (remainingDataSize < 0)
			{
				throw new Exception("Insufficient data");
			}

			StringBuilder builder = new StringBuilder();
			for (int i = 0; i < length; i++)
			{
				builder.Append((char)binaryReader.ReadByte());
				remainingDataSize -= 1;
				if (remainingDataSize < 0)
				{
					throw new Exception("Insufficient data");
				}
			}

			return builder.ToString();
		}

		/// <summary>
		/// The zero terminator is read and counted but not appended, so "AB" followed by zero costs
		/// 3 bytes of budget.
		/// </summary>
		public static string ReadNullTerminatedAnsiString(BinaryReader binaryReader, ref int remainingDataSize)
		{
			if (remainingDataSize < 0)
			{
				throw new Exception("Insufficient data");
			}

			StringBuilder builder = new StringBuilder();
			var temp = binaryReader.ReadByte();
			remainingDataSize -= 1;
			while (temp != 0)
			{
				builder.Append((char)temp);
				if (remainingDataSize < 0)
				{
					throw new Exception("Insufficient data");
				}

				temp = binaryReader.ReadByte();
				remainingDataSize -= 1;
			}

			return builder.ToString();
		}

		/// <summary>
		/// Returns the whole fixed 256-byte array rather than a trimmed copy, so the unused tail
		/// stays zero. A caller finds the end of the text at the first zero byte.
		/// </summary>
		public static byte[] ReadNullTerminatedString(BinaryReader binaryReader, ref int remainingDataSize)
		{
			if (remainingDataSize < 0)
			{
				throw new Exception("Insufficient data");
			}

			var data = new byte[256];
			var temp = binaryReader.ReadByte();
			remainingDataSize -= 1;
			int i = 0;
			while (temp != 0)
			{
				// Allows at most 256 non-zero bytes before the terminator.
				if (i >= data.Length)
				{
					throw new Exception("String exceeds maximum length");
				}

				data[i++] = temp;
				if (remainingDataSize < 0)
				{
					throw new Exception("Insufficient data");
				}

				temp = binaryReader.ReadByte();
				remainingDataSize -= 1;
			}

			return data;
		}

		public static string Read4ByteLengthPrefixedAnsiString(BinaryReader binaryReader, ref int remainingDataSize)
		{
			if (remainingDataSize < 0)
			{
				throw new Exception("Insufficient data");
			}

			var length = CheckSizeAndReadUInt32(binaryReader, ref remainingDataSize);
			// The length is checked against the budget left after the 4-byte prefix: a budget of
			// 10 with a prefix of 6 leaves 4, so the read is refused.
			if (remainingDataSize < 0 || length > (UInt32)remainingDataSize)
			{
				throw new Exception("Insufficient data");
			}

			var data = binaryReader.ReadBytes((int)length);
			remainingDataSize -= (int)length;
			// Decodes as UTF-8 and strips trailing NUL padding.
			return System.Text.Encoding.UTF8.GetString(data).TrimEnd('\0');
		}

		/// <summary>
		/// Copies from the source's current position into memory. The returned stream's position is
		/// left at the end of the copied data.
		/// </summary>
		public static Stream CreateSeekableStream(Stream stream)
		{
			MemoryStream ret = new MemoryStream();
			stream.CopyTo(ret);
			return ret;
		}

		/// <summary>
		/// Checks for a prefix match only. Signatures longer than the buffer are skipped, and an
		/// empty list returns false.
		/// </summary>
		public static bool DoesSignatureMatch(List<byte[]> signatures, byte[] buffer)
		{
			var bufferLength = buffer.Length;

			foreach (var signature in signatures)
			{
				if (signature.Length <= bufferLength)
				{
					bool matched = true;
					for (int index = 0; index < signature.Length; ++index)
					{
						if (signature[index] != buffer[index])
						{
							matched = false;
							break;
						}
					}

					if (matched)
					{
						return true;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Expects hexadecimal bytes separated by commas, with signatures separated by semicolons.
		/// For example, "50,4B;ZZ" yields one two-byte signature, maxSignatureLength 2.
		/// </summary>
		public static List<byte[]> TokenizeSignatures(ILogger logger, string signaturesAsString, out int maxSignatureLength)
		{
			maxSignatureLength = 0;
			var signatureDataAsArray = signaturesAsString.Trim().Split(";");
			List<byte[]> ret = new List<byte[]>();
			foreach (var signatureDataString in signatureDataAsArray)
			{
				if (signatureDataString.Length == 0)
				{
					continue;
				}

				try
				{
					var parts = signatureDataString.Split(",");

					var signatureAsByteArray = new byte[parts.Length];
					for (int index = 0; index < parts.Length; ++index)
					{
						signatureAsByteArray[index] = System.Convert.ToByte(parts[index], 16);
					}

					maxSignatureLength = Math.Max(maxSignatureLength, signatureAsByteArray.Length);
					ret.Add(signatureAsByteArray);

				}
				catch (Exception exception)
				{
					// A malformed entry is logged and dropped, so it never affects
					// maxSignatureLength.
					logger.LogMessage(ManagedSPI.LogLevel.FINER, "Ignoring signature as there was error parsing it. Signature: \"" + signatureDataString + "\", Error: " + exception.Message);
				}
			}

			return ret;
		}
	}
}
