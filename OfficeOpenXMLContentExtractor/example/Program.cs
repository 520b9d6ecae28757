using System;
using System.IO;
using OfficeOpenXMLContentExtractor.ManagedSPI;

namespace OfficeOpenXMLContentExtractor.Example
{
    /// <summary>
    /// Usage: FILE [--encoding UTF-8|UTF-16|UTF-32] [--images] [--timeout MS] [--out DIR]
    /// Detects the type of FILE, then prints its text, subfiles and metadata.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string file = null, encoding = "UTF-16", timeout = "0", outDir = null;
            bool images = false;
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--encoding": encoding = args[++i]; break;
                    case "--timeout": timeout = args[++i]; break;
                    case "--out": outDir = args[++i]; break;
                    case "--images": images = true; break;
                    default: file = args[i]; break;
                }
            }
            if (file == null)
            {
                Console.Error.WriteLine("usage: FILE [--encoding UTF-8|UTF-16|UTF-32] [--images] [--timeout MS] [--out DIR]");
                return 2;
            }

            var textOptions = new TextExtractionOptions
            {
                m_ExtractTrackedChanges = true, m_ExtractHeaders = true, m_ExtractFooters = true,
                m_ExtractComments = true, m_ExtractGlossary = true, m_ExtractNotes = true
            };
            var configuration = new PluginConfiguration
            {
                m_streamConfiguration = "CONTENTS,false,false;Package,false,false",
                m_skipSubFilesWithSignatures = "",
                m_imageSignatures = "89,50,4E,47;FF,D8,FF;47,49,46,38;42,4D",
                m_timeout = timeout,
                m_heapThreshold = "200",
                m_outputEncoding = encoding
            };
            using var host = new PluginHost();
            using var input = File.OpenRead(file);
            host.Initialize(textOptions, new ImageExtractionOptions(), configuration);
            Check("UpdatePluginConfiguration", host.UpdatePluginConfiguration(
                new ImageExtractionOptions { m_ShouldExtractImages = images, m_ShouldExtractEmfWmf = images, m_MaxNumImagesToExtract = images ? 100 : 0 }));

            if (!Check("DetectTypeFromStream", host.DetectType(input, out DocumentType docType)))
            {
                return 1;
            }
            Console.WriteLine("Type: " + docType.m_documentType);

            if (Check("ExtractTextStreamToStream", host.ExtractText(docType, textOptions, input, out string text)))
            {
                Console.WriteLine("Text:");
                Console.WriteLine(text);
            }

            if (Check("StartExtractionFromStream", host.StartExtraction(docType, input, out long session, out int count)))
            {
                for (int i = 0; i < count; i++)
                {
                    if (!Check("ExtractSubFileToStream", host.ExtractSubFile(session, i, out SubfileInfo info, out byte[] data)))
                    {
                        continue;
                    }
                    string name = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(info.m_filename));
                    Console.WriteLine($"Subfile {i}: {info.m_subfileType} {name} {data.Length} bytes");
                    if (outDir != null)
                    {
                        Directory.CreateDirectory(outDir);
                        File.WriteAllBytes(Path.Combine(outDir, i + "_" + Path.GetFileName(name)), data);
                    }
                }
                Check("EndExtraction", host.EndExtraction(session));
            }

            if (Check("ExtractMetadataFromStream", host.ExtractMetadata(docType, input, out var metadata)))
            {
                Console.WriteLine("Metadata:");
                foreach (var entry in metadata)
                {
                    Console.WriteLine(entry.Key + "=" + entry.Value);
                }
                Check("FreeMetadata", host.FreeMetadata());
            }
            return 0;
        }

        private static bool Check(string entryPoint, int result)
        {
            if (result != (int)ErrorCode.Success)
            {
                Console.WriteLine(entryPoint + " returned " + PluginHost.CodeName(result));
            }
            return result == (int)ErrorCode.Success;
        }
    }
}
