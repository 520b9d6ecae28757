/*
 * Opens an Office Open XML package from a stream, indexes the embedded objects and media parts
 * under the document's root folder, and keeps that index in a numbered session so a caller can
 * pull out each subfile by position and then release it. Calls go StartExtractionFromStream, then
 * any number of ExtractSubfileToStream with indices below the reported count, then EndExtraction,
 * which closes the package. Embeddings whose names contain the OLE marker are opened as compound
 * files and split by OLEParser. Other embeddings and media pictures are indexed as they stand,
 * under an image budget and an EMF/WMF filter. Sessions live in a static concurrent map keyed by
 * ids from an atomic counter.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Runtime.InteropServices;
using OfficeOpenXMLContentExtractor.ManagedSPI;

namespace OfficeOpenXMLContentExtractor
{
	public class SubfileExtractor
	{
		/// <summary>
		/// Shared by all callers. An entry is added only after indexing succeeds and is removed by
		/// EndExtraction, and the session's package stays open between those two calls.
		/// </summary>
		private static ConcurrentDictionary<long, ExtractionSession> sessionIdToExtractionSession = new ConcurrentDictionary<long, ExtractionSession>();
		/// <summary>
		/// Maps the document type name to the package root folder (word, xl or ppt) used to build
		/// the embeddings and media prefixes. It is filled once in the static constructor and only
		/// read after that.
		/// </summary>
		private static readonly Dictionary<string, string> extensionToTypeString = new Dictionary<string, string>();
		/// <summary>
		/// Incremented atomically, so the first session gets id 1 and no issued id is 0, which is
		/// the value sessionId holds on failure.
		/// </summary>
		private static long currentSessionId = 0;
		private const string OLE_TYPE_FILE_NAME = "oleObject";
		private const string EMBEDDINGS_URI = "/embeddings/";
		private const string MEDIA_URI = "/media/";
		private const string URI_SEPARATOR = "/";
		private const string IMAGE_X_EMF_TYPE = "image/x-emf";
		private const string IMAGE_X_WMF_TYPE = "image/x-wmf";
		/// <summary>
		/// Set by every StartExtractionFromStream call and read by CopyDataToStream, so the most
		/// recent start decides how all later copies write.
		/// </summary>
		private static bool underTest = false;

		static SubfileExtractor()
		{
			extensionToTypeString["OfficeOpenXMLWordprocessingML"] = "word";
			extensionToTypeString["OfficeOpenXMLWordprocessingMLTemplate"] = "word";
			extensionToTypeString["OfficeOpenXMLMacroWordprocessingML"] = "word";
			extensionToTypeString["OOXMLMacroWordprocessingMLTemplate"] = "word";
			extensionToTypeString["OfficeOpenXMLSpreadsheetML"] = "xl";
			extensionToTypeString["OfficeOpenXMLSpreadsheetMLTemplate"] = "xl";
			extensionToTypeString["OfficeOpenXMLMacroSpreadsheetML"] = "xl";
			extensionToTypeString["OOXMLMacroSpreadsheetMLTemplate"] = "xl";
			extensionToTypeString["OfficeOpenXMLPresentationML"] = "ppt";
			extensionToTypeString["OfficeOpenXMLPresentationMLTemplate"] = "ppt";
			extensionToTypeString["OfficeOpenXMLPresentationMLSlideShow"] = "ppt";
			extensionToTypeString["OfficeOpenXMLMacroPresentationML"] = "ppt";
			extensionToTypeString["OOXMLMacroPresentationMLTemplate"] = "ppt";
			extensionToTypeString["OOXMLMacroPresentationMLSlideShow"] = "ppt";
		}

		private static long GetNextSessionId()
		{
			return System.Threading.Interlocked.Increment(ref currentSessionId);
		}

		/// <summary>
		/// Builds the subfile index. For a spreadsheet the prefixes are "/xl/embeddings/" and
		/// "/xl/media/": part "/xl/embeddings/oleObject1.bin" is parsed as OLE, and
		/// "/xl/media/image1.png" becomes a PICTURE entry named "image1.png". Throws for an
		/// unmapped type. On a failure after opening, the package is closed and no session is
		/// registered.
		/// </summary>
		public static void StartExtractionFromStream(PluginContext pluginContext, DocumentType docType, Stream inputStream, out long sessionId, out int subfilesCount, bool underTest = false)
		{
			SubfileExtractor.underTest = underTest;
			if (!extensionToTypeString.TryGetValue(docType.m_documentType, out string typeStringID))
			{
				throw new Exception("StartExtraction called for unknown file type: " + docType.m_documentType);
			}
			List<OLEParser.SubfileEntry> subfilesList = null;
			ExtractionSession session = null;
			// Outputs stay 0 until the session is stored, so a call that throws leaves them at
			// zero.
			sessionId = 0;
			subfilesCount = 0;

			try
			{
				subfilesList = new List<OLEParser.SubfileEntry>();
				session = new ExtractionSession()
				{
					Package = Package.Open(inputStream, FileMode.Open, FileAccess.Read),
					docType = typeStringID
				};
			}
			catch (Exception ex)
			{
				throw new Exception("There was an error opening the input stream", ex);
			}

			try
			{
				// These locals hide the class constants of the same name and put the type folder
				// between separators, e.g. "/word/embeddings/".
				string EMBEDDINGS_URI = URI_SEPARATOR + typeStringID + SubfileExtractor.EMBEDDINGS_URI;
				string MEDIA_URI = URI_SEPARATOR + typeStringID + SubfileExtractor.MEDIA_URI;

				bool shouldExtractImages = pluginContext.ImageExtractionOption.m_ShouldExtractImages;
				bool shouldExtractEmfWmfImages = pluginContext.ImageExtractionOption.m_ShouldExtractEmfWmf;
				// Negative limits count as zero. The limit is one budget shared by pictures from
				// OLE objects and from media parts, spent in package part order.
				int maxImagesToExtract = Math.Max(0, pluginContext.ImageExtractionOption.m_MaxNumImagesToExtract);

				foreach (PackagePart packagePart in session.Package.GetParts())
				{
					Uri partUri = packagePart.Uri;
					string fullName = partUri.ToString();
					string contentType = packagePart.ContentType;
					using (Stream blobStream = packagePart.GetStream())
					{
						if (fullName.StartsWith(EMBEDDINGS_URI))
						{
							pluginContext.Logger.LogMessage(LogLevel.FINEST, "Found SubFile Name: " + fullName + ", ContentType: " + contentType, "SubfileExtractor.cs", 139);
							string subFileName = fullName.Remove(0, EMBEDDINGS_URI.Length);

							// Only embeddings whose name contains "oleObject" are read as compound
							// files; any other embedding is indexed whole as ENCAPSULATED.
							if (subFileName.Contains(SubfileExtractor.OLE_TYPE_FILE_NAME))
							{
								try
								{
									// OpenMcdf needs seeking, so a non-seekable part stream is
									// first copied into a seekable one.
									using (Stream streamToUse = blobStream.CanSeek ? blobStream : Utility.CreateSeekableStream(blobStream))
									{
										streamToUse.Seek(0, SeekOrigin.Begin);
										using (OpenMcdf.CompoundFile cf = new OpenMcdf.CompoundFile(streamToUse, OpenMcdf.CFSUpdateMode.ReadOnly, OpenMcdf.CFSConfiguration.SectorRecycle))
										{
											bool shouldIncludeOriginal;
											// Non-image streams are always kept. Images need
											// extraction enabled, budget left, and either EMF/WMF
											// allowed or the stream not flagged as WMF.
											foreach (OLEParser.StreamInfo si in OLEParser.Parse(subFileName, cf, out shouldIncludeOriginal))
											{
												if (!si.IsImage)
												{
													pluginContext.Logger.LogMessage(LogLevel.FINEST, "Adding subfile to session, filename=" + si.FileName, "SubfileExtractor.cs", 163);
													subfilesList.Add(new OLEParser.SubfileEntry(partUri, SubFileType.OLE, si));
												}
												else if (shouldExtractImages && maxImagesToExtract > 0 && (shouldExtractEmfWmfImages || !si.IsWmf))
												{
													pluginContext.Logger.LogMessage(LogLevel.FINEST, "Adding subfile to session, filename=" + si.FileName, "SubfileExtractor.cs", 172);
													subfilesList.Add(new OLEParser.SubfileEntry(partUri, SubFileType.OLE, si));
													maxImagesToExtract--;
												}
											}
											// OLEParser decides whether the containing object
											// itself is indexed too, after its inner streams.
											if (shouldIncludeOriginal)
											{
												pluginContext.Logger.LogMessage(LogLevel.FINEST, "Adding original file to session as OLE, filename=" + subFileName, "SubfileExtractor.cs", 181);
												subfilesList.Add(new OLEParser.SubfileEntry(subFileName, partUri, SubFileType.OLE));
											}
										}
									}
								}
								catch (Exception ex)
								{
									// A part that fails to parse as a compound file is logged and
									// indexed whole as ENCAPSULATED instead of failing the
									// session. Entries already added from that part before the
									// error stay in the list.
									pluginContext.Logger.LogMessage(LogLevel.WARNING, "Error parsing OLE file: " + partUri + ", ContentType: " + contentType + ", Error: " + ex.Message, "SubfileExtractor.cs", 190);
									pluginContext.Logger.LogMessage(LogLevel.FINEST, "Adding original file to session due to exception, filename=" + subFileName, "SubfileExtractor.cs", 191);
									subfilesList.Add(new OLEParser.SubfileEntry(subFileName, partUri, SubFileType.ENCAPSULATED));
								}
							}
							else
							{
								pluginContext.Logger.LogMessage(LogLevel.FINEST, "Adding original file to session due to missing 'oleObject', filename=" + subFileName, "SubfileExtractor.cs", 197);
								subfilesList.Add(new OLEParser.SubfileEntry(subFileName, partUri, SubFileType.ENCAPSULATED));
							}
						}
						else if (shouldExtractImages && fullName.StartsWith(MEDIA_URI))
						{
							// Media parts are considered only when image extraction is on. Once
							// the budget reaches zero, each further media part is logged and
							// skipped.
							if (maxImagesToExtract > 0)
							{
								pluginContext.Logger.LogMessage(LogLevel.FINEST, "Found SubFile Name: " + fullName + ", ContentType: " + contentType, "SubfileExtractor.cs", 205);
								// EMF and WMF are recognised here by content type, not by name.
								// When they are filtered out, no budget is spent.
								if (shouldExtractEmfWmfImages || (!contentType.Equals(IMAGE_X_EMF_TYPE) && !contentType.Equals(IMAGE_X_WMF_TYPE)))
								{
									subfilesList.Add(new OLEParser.SubfileEntry(fullName.Remove(0, MEDIA_URI.Length), partUri, SubFileType.PICTURE));
									maxImagesToExtract--;
								}
							}
							else
							{
								pluginContext.Logger.LogMessage(LogLevel.FINEST, "Skipping image subfile: " + fullName + " as MaxNumImagesToExtract has been reached", "SubfileExtractor.cs", 215);
							}
						}
					}
				}

				// The array order fixes the index values ExtractSubfileToStream accepts, from 0 to
				// subfilesCount - 1.
				subfilesCount = subfilesList.Count;
				session.subfileIndex = subfilesList.ToArray();

				// The id is drawn and the session stored last, so the map only ever holds fully
				// indexed sessions.
				sessionId = GetNextSessionId();
				sessionIdToExtractionSession[sessionId] = session;
			}
			catch (Exception ex)
			{
				// Closes the package opened above. The session is non-null here because opening
				// failures leave through the earlier catch.
				Cleanup(session);
				throw ex;
			}
		}

		/// <summary>
		/// Looks up a stored entry, reopens its part from the session's package, and lets OLEParser
		/// write the subfile to outputStream and fill subfileInfo. Unknown ids and out-of-range
		/// indices are logged and thrown. Any other failure is rethrown as a new exception whose
		/// message names the part and its content type.
		/// </summary>
		public static void ExtractSubfileToStream(PluginContext pluginContext, long sessionId, int index, Stream outputStream, out SubfileInfo subfileInfo)
		{
			if (!sessionIdToExtractionSession.TryGetValue(sessionId, out ExtractionSession session))
			{
				pluginContext.Logger.LogMessage(LogLevel.WARNING, "Invalid session Id provided for ExtractSubfileToStream", "SubfileExtractor.cs", 240);
				throw new Exception("Invalid session Id for ExtractSubfileToStream");
			}
			
			if (index < 0 || index >= session.subfileIndex.Length)
			{
				pluginContext.Logger.LogMessage(LogLevel.WARNING, "Invalid index specified: " + index, "SubfileExtractor.cs", 246);
				throw new Exception("Invalid index specified: " + index);
			}

			OLEParser.SubfileEntry subfileEntry = session.subfileIndex[index];
			Uri partUri = subfileEntry.PartUri;
			string partName = partUri.ToString();
			// Stays empty until the part is found, so an error from GetPart reports an empty
			// content type.
			string packageContentType = "";

			try
			{
				SubFileType subFileType = subfileEntry.FileType;
				string docType = session.docType;
				string EMBEDDINGS_URI = URI_SEPARATOR + docType + SubfileExtractor.EMBEDDINGS_URI;
				string MEDIA_URI = URI_SEPARATOR + docType + SubfileExtractor.MEDIA_URI;

				PackagePart packagePart = session.Package.GetPart(partUri);
				packageContentType = packagePart.ContentType;
				string subFilename = null;
				// The prefix stripped must match how the entry was named at indexing: the media
				// prefix for pictures, the embeddings prefix for OLE and encapsulated entries.
				if (subFileType == SubFileType.PICTURE)
				{
					subFilename = partName.Remove(0, MEDIA_URI.Length);
				}
				else
				{
					subFilename = partName.Remove(0, EMBEDDINGS_URI.Length);
				}

				using (Stream blobStream = packagePart.GetStream())
				using (Stream fileStream = blobStream.CanSeek ? blobStream : Utility.CreateSeekableStream(blobStream))
				{
					OLEParser.ParseSubfile(subFilename, subfileEntry, fileStream, outputStream, out subfileInfo);
				}
			}
			catch (Exception ex)
			{
				string errorMessage = "Error parsing partURI: " + partName + ", ContentType: " + packageContentType + ", Error: " + ex.Message;
				pluginContext.Logger.LogMessage(LogLevel.WARNING, errorMessage, "SubfileExtractor.cs", 294);
				throw new Exception(errorMessage);
			}
		}

		/// <summary>
		/// Per-session state: the open package, the ordered entries and the root folder name, held
		/// from start until Cleanup.
		/// </summary>
		private class ExtractionSession
		{
			public Package Package { get; set; }
			public OLEParser.SubfileEntry[] subfileIndex { get; set; }
			public string docType { get; set; }
		}

		/// <summary>
		/// Releases a session's package and ignores null. It does not touch the map, so callers
		/// remove the entry first, as EndExtraction does.
		/// </summary>
		private static void Cleanup(ExtractionSession session)
		{
			if (session != null)
			{
				session.docType = null;
				session.subfileIndex = null;
				session.Package.Close();
				session.Package = null;
			}
		}

		public static void EndExtraction(PluginContext pluginContext, long sessionId)
		{
			// TryRemove lets each id be ended only once; a second call with the same id throws.
			if (!sessionIdToExtractionSession.TryRemove(sessionId, out ExtractionSession session))
			{
				pluginContext.Logger.LogMessage(LogLevel.WARNING, "Invalid session Id for EndExtraction", "SubfileExtractor.cs", 315);
				throw new Exception("Invalid session Id for EndExtraction");
			}

			Cleanup(session);
		}

		/// <summary>
		/// Lets callers check that every started session has been ended.
		/// </summary>
		public static bool IsSessionMapEmpty()
		{
			return sessionIdToExtractionSession.IsEmpty;
		}

		/// <summary>
		/// Copies readStream to writeStream in 80 KB chunks. Outside test mode, writeStream must be
		/// a ManagedOutputStream. The buffer is pinned so its address can be passed to
		/// ManagedOutputStream.Write, and the pin is freed in finally even if a read or write
		/// throws. In test mode a plain CopyTo is used instead.
		/// </summary>
		public static void CopyDataToStream(Stream readStream, Stream writeStream)
		{
			if (underTest)
			{
				readStream.CopyTo(writeStream);
				return;
			}

			int count;
			byte[] tmpBuffer = new byte[80 * 1024];
			GCHandle handle = GCHandle.Alloc(tmpBuffer, GCHandleType.Pinned);
			IntPtr ptr = handle.AddrOfPinnedObject();

			try
			{
				// A Read returning 0 marks the end of the stream. Each pass writes only count
				// bytes, which can be fewer than the buffer size.
				while ((count = readStream.Read(tmpBuffer, 0, tmpBuffer.Length)) != 0)
				{
					((ManagedOutputStream)writeStream).Write(ptr, count);
				}
			}
			catch (Exception e)
			{
				throw e;
			}
			finally
			{
				handle.Free();
				ptr = IntPtr.Zero;
			}
		}
	}
}
