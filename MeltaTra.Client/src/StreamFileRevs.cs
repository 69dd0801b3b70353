/*
 * Lists the revisions of one stream file through a native query. Each GetEnumerator call on
 * StreamFileRevs builds a new StreamFileRevEnum. That enumerator opens its own query handle from
 * the file's repository, stream and file ids, then asks for a first revision followed by next
 * ones. Every native call is followed by HandleExceptions on the connection, so a native error
 * throws before its result is used.
 */
using System;
using System.Collections;

namespace MeltaTra.Client
{
    /// <summary>
    /// Walks the revisions of one stream file through a query handle of its own, which it
    /// releases on dispose or finalization.
    /// </summary>
    public class StreamFileRevEnum : IEnumerator, IDisposable
    {
        private StreamFile m_oFile;
        private IntPtr m_tQueryHandle;
        private StreamFileRev m_oCurrent;
        private bool m_bDisposed;

        internal StreamFileRevEnum(StreamFile oFile)
        {
            m_oFile = oFile;
            Repository oRepos = oFile.Stream.Repository;
            // HandleExceptions runs right after the handle is created, so a failed query throws
            // here, before any MoveNext uses the handle.
            m_tQueryHandle = SDK.PCM_CreateStreamFileRevQueryHandle(oRepos.Connection.Handle, oRepos.Id, oFile.Stream.Id, oFile.Id);
            oRepos.Connection.HandleExceptions();
            m_oCurrent = null;
        }

        ~StreamFileRevEnum()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool bDisposing)
        {
            if (!m_bDisposed)
            {
                // The disposed flag and the zero check together make repeated Dispose calls, or
                // Dispose followed by the finalizer, free the handle only once.
                if (m_tQueryHandle != IntPtr.Zero)
                {
                    SDK.PCM_DestroyStreamFileRevQueryHandle(m_tQueryHandle);
                    m_tQueryHandle = IntPtr.Zero;
                }
                m_bDisposed = true;
            }
        }

        public object Current
        {
            get
            {
                if (m_oCurrent == null)
                {
                    MoveNext();
                }
                return m_oCurrent;
            }
        }

        public bool MoveNext()
        {
            SDK.TPCMStreamFileRev tRev = new SDK.TPCMStreamFileRev();
            Connection oConnection = m_oFile.Stream.Repository.Connection;
            SDK.TPCMReturnCode tResult;
            // Whether to ask for the first or the next revision depends on m_oCurrent. After Reset
            // the next call therefore restarts the query from its first revision on the same
            // handle.
            if (m_oCurrent == null)
            {
                tResult = SDK.PCM_GetFirstStreamFileRev(oConnection.Handle, m_tQueryHandle, ref tRev);
            }
            else
            {
                tResult = SDK.PCM_GetNextStreamFileRev(oConnection.Handle, m_tQueryHandle, ref tRev);
            }
            oConnection.HandleExceptions();

            if (tResult == SDK.TPCMReturnCode.pcmSuccess)
            {
                m_oCurrent = new StreamFileRev(tRev);
                return true;
            }
            // When the query runs out, m_oCurrent keeps the last revision, so a further MoveNext
            // asks for the next one again.
            return false;
        }

        public void Reset()
        {
            m_oCurrent = null;
        }
    }

    /// <summary>The revisions of one stream file.</summary>
    public class StreamFileRevs : IEnumerable
    {
        private StreamFile m_oFile;

        internal StreamFileRevs(StreamFile oFile)
        {
            m_oFile = oFile;
        }

        /// <summary>Returns the revision with this number, or null.</summary>
        public StreamFileRev ByRevision(uint nRevision)
        {
            // foreach disposes an enumerator that implements IDisposable, so the query handle is
            // released even when the early return leaves the loop.
            foreach (StreamFileRev oRev in this)
            {
                if (oRev.Revision == nRevision)
                {
                    return oRev;
                }
            }
            return null;
        }

        public IEnumerator GetEnumerator()
        {
            return new StreamFileRevEnum(m_oFile);
        }
    }
}
