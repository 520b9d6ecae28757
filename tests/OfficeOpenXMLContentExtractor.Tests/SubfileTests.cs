/*
 * Checks the subfiles taken from embedded objects and media. CompoundFile, CompObj and Ole10Native
 * build compound file objects with OpenMcdf, and Docx adds them to a Word package after an empty
 * main part. Subfiles walks one extraction session from StartExtraction through ExtractSubFile for
 * each index to EndExtraction, decoding each base64 file name. The tests show how the plug-in
 * reads an object by its streams, how the image options limit pictures, how skip signatures and
 * stream configurations are parsed, and that a wrong index or session returns InternalError.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Encoding = System.Text.Encoding;
using OfficeOpenXMLContentExtractor.Example;
using OfficeOpenXMLContentExtractor.ManagedSPI;
using OpenMcdf;
using Xunit;

namespace OfficeOpenXMLContentExtractor.Tests
{
    public class SubfileTests : PluginTest
    {
        private const string OleObject = "application/vnd.openxmlformats-officedocument.oleObject";
        private static readonly byte[] Payload = Encoding.ASCII.GetBytes("%PDF-1.4 embedded payload");

        /// <summary>
        /// Every stream is written at the root; LeaveOpen keeps the memory stream readable after
        /// the root storage is disposed.
        /// </summary>
        private static byte[] CompoundFile(params (string Name, byte[] Data)[] streams)
        {
            var stream = new MemoryStream();
            using (var root = RootStorage.Create(stream, OpenMcdf.Version.V3, StorageModeFlags.LeaveOpen))
            {
                foreach (var (name, data) in streams)
                {
                    using var cfStream = root.CreateStream(name);
                    cfStream.Write(data, 0, data.Length);
                }
            }
            return stream.ToArray();
        }

        /// <summary>
        /// Writes 28 zero bytes, then the length of the user type counting its terminator, then the
        /// type and its terminator in ASCII, then a zero int; "OLE Package", 11 characters, is
        /// written as 12 followed by 12 bytes.
        /// </summary>
        private static (string, byte[]) CompObj(string ansiUserType)
        {
            var data = new MemoryStream();
            var writer = new BinaryWriter(data);
            writer.Write(new byte[28]);
            writer.Write(ansiUserType.Length + 1);
            writer.Write(Encoding.ASCII.GetBytes(ansiUserType + "\0"));
            writer.Write(0);
            return ("\u0001CompObj", data.ToArray());
        }

        /// <summary>
        /// A size field, a ushort of 2, the file name and a path built from it, each ending in a
        /// zero byte, two fixed ints, then the content with its length in front.
        /// </summary>
        private static (string, byte[]) Ole10Native(string fileName, byte[] content)
        {
            var data = new MemoryStream();
            var writer = new BinaryWriter(data);
            writer.Write(0);
            writer.Write((ushort)2);
            writer.Write(Encoding.ASCII.GetBytes(fileName + "\0C:\\" + fileName + "\0"));
            writer.Write(0x00030000);
            writer.Write(0);
            writer.Write(content.Length);
            writer.Write(content);
            // The size is written last, over the placeholder, and leaves out its own 4 bytes: for
            // report.pdf and the 25-byte payload the stream is 4 + 2 + 25 + 4 + 4 + 4 + 25 = 68
            // bytes, so 64 is stored.
            writer.Seek(0, SeekOrigin.Begin);
            writer.Write((int)data.Length - 4);
            return ("\u0001Ole10Native", data.ToArray());
        }

        /// <summary>
        /// The main part is an empty document, so any subfile comes from the extra parts.
        /// </summary>
        private static MemoryStream Docx(params (string Name, string ContentType, object Content)[] parts) =>
            Package(new[] { ("word/document.xml", WordMain, (object)"<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"/>") }
                .Concat(parts).ToArray());

        /// <summary>
        /// Each subfile is fetched by index from 0 to count - 1 within one session, and the session
        /// is ended after the last one.
        /// </summary>
        private List<(SubFileType Type, string Name, byte[] Data)> Subfiles(Stream document)
        {
            Assert.Equal("Success", PluginHost.CodeName(Host.StartExtraction(Detect(document), document, out long session, out int count)));
            var subfiles = new List<(SubFileType, string, byte[])>();
            for (int i = 0; i < count; i++)
            {
                Assert.Equal("Success", PluginHost.CodeName(Host.ExtractSubFile(session, i, out SubfileInfo info, out byte[] data)));
                // m_filename is base64 of the UTF-8 name, so the tests compare it as plain text.
                subfiles.Add((info.m_subfileType, Encoding.UTF8.GetString(Convert.FromBase64String(info.m_filename)), data));
            }
            Assert.Equal("Success", PluginHost.CodeName(Host.EndExtraction(session)));
            return subfiles;
        }

        [Fact]
        public void AnOlePackageGivesTheFileItHolds()
        {
            // An object whose CompObj user type is OLE Package gives back the file inside its
            // Ole10Native stream, named by the file name stored there.
            var subfile = Assert.Single(Subfiles(Docx(("word/embeddings/oleObject1.bin", OleObject,
                CompoundFile(CompObj("OLE Package"), Ole10Native("report.pdf", Payload))))));
            Assert.Equal((SubFileType.OLE, "report.pdf"), (subfile.Type, subfile.Name));
            Assert.Equal(Payload, subfile.Data);
        }

        [Fact]
        public void OleObjectsAreReadByTheirStreams()
        {
            byte[] image = new byte[] { 0x42, 0x4D, 1, 2, 3 };
            // A 4-byte length of 5 in front of the image bytes.
            byte[] brush = BitConverter.GetBytes(image.Length).Concat(image).ToArray();
            byte[] noKnownStream = CompoundFile(("Other", Payload));
            // Enables reading of a stream named Package for this test only, since the constructor
            // has already initialized the defaults.
            Initialize(Configuration(streams: "Package,false,false"));

            var subfiles = Subfiles(Docx(
                ("word/embeddings/oleObject1.bin", OleObject, CompoundFile(Ole10Native("notes.txt", Payload))),
                ("word/embeddings/oleObject2.bin", OleObject, CompoundFile(CompObj("PBrush"), ("\u0001Ole10Native", brush))),
                ("word/embeddings/oleObject3.bin", OleObject, CompoundFile(("Package", Payload))),
                ("word/embeddings/oleObject4.bin", OleObject, noKnownStream)));

            // oleObject1 has no CompObj but its Ole10Native still yields notes.txt; for oleObject2
            // the PBrush type returns the image without its length prefix under the object's own
            // name; oleObject3 returns its Package stream; oleObject4, with no stream the plug-in
            // reads, comes back as the whole compound file.
            Assert.Equal(new[] { "notes.txt", "oleObject2.bin", "oleObject3.bin", "oleObject4.bin" }, subfiles.Select(s => s.Name));
            Assert.All(subfiles, s => Assert.Equal(SubFileType.OLE, s.Type));
            Assert.Equal(new[] { Payload, image, Payload, noKnownStream }, subfiles.Select(s => s.Data));
        }

        [Fact]
        public void AnEmbeddedPackageComesBackWhole()
        {
            // ToArray copies all bytes of the package whatever the stream's position is.
            byte[] workbook = Package(("xl/workbook.xml", ExcelMain, "<workbook/>")).ToArray();
            var subfile = Assert.Single(Subfiles(Docx(("word/embeddings/Workbook1.xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", workbook))));
            // The embedded package is not opened, and its bytes come back unchanged under the part
            // name.
            Assert.Equal((SubFileType.ENCAPSULATED, "Workbook1.xlsx"), (subfile.Type, subfile.Name));
            Assert.Equal(workbook, subfile.Data);
        }

        [Fact]
        public void ImagesFollowTheImageOptions()
        {
            // A new package for each call, so every session reads a stream of its own.
            MemoryStream Document() => Docx(("word/media/image1.png", "image/png", new byte[] { 0x89, 0x50 }), ("word/media/image2.png", "image/png", new byte[] { 0x89, 0x51 }),
                ("word/media/image3.emf", "image/x-emf", new byte[] { 1 }));

            // Images are off by default, so nothing is extracted.
            Assert.Empty(Subfiles(Document()));
            Host.UpdatePluginConfiguration(new ImageExtractionOptions { m_ShouldExtractImages = true, m_MaxNumImagesToExtract = 1 });
            // A limit of 1 keeps only the first PNG.
            Assert.Equal(new[] { (SubFileType.PICTURE, "image1.png") }, Subfiles(Document()).Select(s => (s.Type, s.Name)));
            Host.UpdatePluginConfiguration(new ImageExtractionOptions { m_ShouldExtractImages = true, m_ShouldExtractEmfWmf = true, m_MaxNumImagesToExtract = 5 });
            // EMF is left out unless m_ShouldExtractEmfWmf is set; with it and a limit of 5 all
            // three images appear, in part order.
            Assert.Equal(new[] { "image1.png", "image2.png", "image3.emf" }, Subfiles(Document()).Select(s => s.Name));
        }

        [Fact]
        public void SignaturesAndStreamConfigurationFollowTheirRules()
        {
            // "ZZ" is no hex byte and is dropped; "25,50" skips a stream starting "%P". Of the
            // stream configurations only the last is whole and valid.
            Initialize(Configuration(skip: "ZZ;25,50", streams: "CONTENTS,maybe,false;CONTENTS;Package,false,true"));
            // The Package stream starts with the skipped bytes and the CONTENTS configuration is
            // not whole, so this object comes back whole as oleObject1.bin.
            byte[] skipped = CompoundFile(("CONTENTS", Encoding.ASCII.GetBytes("contents")), ("Package", Payload));
            byte[] kept = CompoundFile(("Package", Encoding.ASCII.GetBytes("kept")));

            var subfiles = Subfiles(Docx(("word/embeddings/oleObject1.bin", OleObject, skipped), ("word/embeddings/oleObject2.bin", OleObject, kept)));

            // With Package,false,true the kept object gives its Package stream and then also the
            // whole file, both under oleObject2.bin.
            Assert.Equal(new[] { ("oleObject1.bin", skipped), ("oleObject2.bin", Encoding.ASCII.GetBytes("kept")), ("oleObject2.bin", kept) },
                subfiles.Select(s => (s.Name, s.Data)));
        }

        [Fact]
        public void UnknownIndexesAndSessionsAreErrors()
        {
            // With images off under the default options, the image part gives no subfile and count
            // is 0.
            var document = Docx(("word/media/image1.png", "image/png", new byte[] { 0x89 }));
            Assert.Equal("Success", PluginHost.CodeName(Host.StartExtraction(Detect(document), document, out long session, out int count)));
            Assert.Equal(0, count);
            // Index 0 is out of range when count is 0, and session + 1 was never started.
            Assert.Equal("InternalError", PluginHost.CodeName(Host.ExtractSubFile(session, 0, out _, out _)));
            Assert.Equal("InternalError", PluginHost.CodeName(Host.ExtractSubFile(session + 1, 0, out _, out _)));
            Assert.Equal("Success", PluginHost.CodeName(Host.EndExtraction(session)));
            // A session that has ended is unknown, so ending it again is an error.
            Assert.Equal("InternalError", PluginHost.CodeName(Host.EndExtraction(session)));
        }
    }
}
