// Replacement for the members of the OpenMcdf 2.x API that the extractor calls (CompoundFile,
// CFStorage, CFStream, CFSUpdateMode, CFSConfiguration). Only OpenMcdf 3.3.0 is served, which
// dropped that API; each member here hands on to 3.3.0 (RootStorage.Open, TryOpenStream).
using System;
using System.Collections.Generic;
using System.IO;

namespace OpenMcdf
{
    public enum CFSUpdateMode
    {
        ReadOnly
    }

    [Flags]
    public enum CFSConfiguration
    {
        Default = 0,
        SectorRecycle = 1
    }

    /// <summary>
    /// A compound file read from a stream that stays open for its owner.
    /// </summary>
    public class CompoundFile : IDisposable
    {
        private readonly RootStorage root;
        private readonly List<CfbStream> openedStreams = new List<CfbStream>();

        public CompoundFile(Stream stream, CFSUpdateMode updateMode, CFSConfiguration configuration)
        {
            root = OpenMcdf.RootStorage.Open(stream, StorageModeFlags.LeaveOpen);
            RootStorage = new CFStorage(root, openedStreams);
        }

        public CFStorage RootStorage { get; }

        public void Dispose()
        {
            foreach (CfbStream stream in openedStreams)
            {
                stream.Dispose();
            }
            root.Dispose();
        }
    }

    public class CFStorage
    {
        private readonly Storage storage;
        private readonly List<CfbStream> openedStreams;

        internal CFStorage(Storage storage, List<CfbStream> openedStreams)
        {
            this.storage = storage;
            this.openedStreams = openedStreams;
        }

        /// <summary>
        /// The stream of that name directly under this storage, or null.
        /// </summary>
        public CFStream TryGetStream(string streamName)
        {
            if (!storage.TryOpenStream(streamName, out CfbStream stream))
            {
                return null;
            }
            openedStreams.Add(stream);
            return new CFStream(stream);
        }
    }

    public class CFStream
    {
        private readonly CfbStream stream;

        internal CFStream(CfbStream stream)
        {
            this.stream = stream;
        }

        public long Size => stream.Length;

        /// <summary>
        /// Reads up to count bytes from position into buffer at offset; returns how many were read.
        /// </summary>
        public int Read(byte[] buffer, long position, int offset, int count)
        {
            stream.Position = position;
            int total = 0;
            int read;
            while (total < count && (read = stream.Read(buffer, offset + total, count - total)) > 0)
            {
                total += read;
            }
            return total;
        }
    }
}
