namespace OfficeOpenXMLContentExtractor
{
    /// <summary>
    /// Readers that let a StreamWrapper read its source.
    /// </summary>
    public static class DataReaderHelper
    {
        public static int ReadDataFromCFStream(OpenMcdf.CFStream cfStream, long position, byte[] buffer, int offset, int count)
        {
            return cfStream.Read(buffer, position, offset, count);
        }
    }
}
