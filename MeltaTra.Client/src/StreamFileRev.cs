using System;

namespace MeltaTra.Client
{
    /// <summary>One revision of a stream file.</summary>
    public class StreamFileRev
    {
        private SDK.TPCMStreamFileRev m_tRev;

        internal StreamFileRev(SDK.TPCMStreamFileRev tRev)
        {
            m_tRev = tRev;
        }

        /// <summary>The revision number.</summary>
        public uint Revision
        {
            get { return m_tRev.nRevision; }
        }
    }
}
