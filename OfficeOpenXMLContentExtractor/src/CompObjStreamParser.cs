using System.IO;

namespace OfficeOpenXMLContentExtractor
{
    /// <summary>
    /// Reads the CompObj stream of an OLE object ([MS-OLEDS] 2.3.8 CompObjStream).
    /// </summary>
    public static class CompObjStreamParser
    {
        // Reserved1 (4 bytes), Version (4 bytes) and Reserved2 (20 bytes).
        private const int HEADER_SIZE = 28;

        public class CompObjStreamData
        {
            public string AnsiUserType { get; set; }
        }

        public static CompObjStreamData Parse(OpenMcdf.CFStream compObjStream)
        {
            using (var stream = new StreamWrapper<OpenMcdf.CFStream>(compObjStream, DataReaderHelper.ReadDataFromCFStream, 0, compObjStream.Size))
            using (var reader = new BinaryReader(stream))
            {
                int remainingDataSize = (int)stream.Length - HEADER_SIZE;
                stream.Seek(HEADER_SIZE, SeekOrigin.Begin);
                return new CompObjStreamData
                {
                    AnsiUserType = Utility.Read4ByteLengthPrefixedAnsiString(reader, ref remainingDataSize)
                };
            }
        }
    }
}
