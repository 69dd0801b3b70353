using System;

namespace MeltaTra.Client
{
    /// <summary>A file of a stream, as it stands at the stream's head.</summary>
    public class StreamFile
    {
        private Stream m_oStream;
        private SDK.TPCMStreamFile m_tFile;

        internal StreamFile(Stream oStream, SDK.TPCMStreamFile tFile)
        {
            m_oStream = oStream;
            m_tFile = tFile;
        }

        /// <summary>Id of this file.</summary>
        public uint Id
        {
            get { return m_tFile.nId; }
        }

        /// <summary>The stream of this file.</summary>
        public Stream Stream
        {
            get { return m_oStream; }
        }

        /// <summary>The revisions of this file.</summary>
        public StreamFileRevs Revisions
        {
            get { return new StreamFileRevs(this); }
        }
    }
}
