/*
 * Holds a stream's details, set once when it is built, and reaches the server through its
 * repository's connection for changesets and files. FileByPath queries the SDK with the repository
 * id, stream id and path. An SDK error throws EClientError; any other non-success result returns
 * null.
 */
using System;

namespace MeltaTra.Client
{
    /// <summary>Represents a stream of a repository.</summary>
    public class Stream
    {
        private uint m_nId;
        private uint m_nParentId;
        private string m_strName;
        private string m_strDescription;
        private uint m_nRootFolderId;
        private bool m_bIsFolder;
        private uint m_nLastParentRefNo;
        private uint m_nLockUserId;
        private string m_strStreamPath;
        private Repository m_oRepository;

        internal Stream(uint nId, uint nParentId, string strName, string strDescription, uint nRootFolderId,
            bool bIsFolder, uint nLastParentRefNo, uint nLockUserId, string strStreamPath, Repository oRepository)
        {
            m_nId = nId;
            m_nParentId = nParentId;
            m_strName = strName;
            m_strDescription = strDescription;
            m_nRootFolderId = nRootFolderId;
            m_bIsFolder = bIsFolder;
            m_nLastParentRefNo = nLastParentRefNo;
            m_nLockUserId = nLockUserId;
            m_strStreamPath = strStreamPath;
            m_oRepository = oRepository;
        }

        /// <summary>Id of this stream.</summary>
        public uint Id
        {
            get { return m_nId; }
        }

        /// <summary>Name of this stream.</summary>
        public string Name
        {
            get { return m_strName; }
        }

        /// <summary>The repository of this stream.</summary>
        public Repository Repository
        {
            get { return m_oRepository; }
        }

        /// <summary>The changesets submitted to this stream.</summary>
        public Changesets SubmittedChangesets
        {
            get { return new Changesets(this); }
        }

        /// <summary>Returns the submitted changeset with this change id, or null.</summary>
        public Changeset SubmittedChangeset(string strChangeId)
        {
            return new Changesets(this, strChangeId).ByName(strChangeId);
        }

        /// <summary>Returns the file at this path in the stream, or null.</summary>
        public StreamFile FileByPath(string strPath)
        {
            SDK.TPCMStreamFile tFile = new SDK.TPCMStreamFile();
            // Going through Connection.Handle means a listed connection that has not connected yet
            // connects on this call.
            SDK.TPCMReturnCode nRet = SDK.PCM_GetStreamFile(m_oRepository.Connection.Handle, m_oRepository.Id, m_nId, strPath, ref tFile);
            // This runs before the return code is checked, so a pending SDK error throws instead
            // of being reported as null.
            m_oRepository.Connection.HandleExceptions();
            // Any return code other than pcmSuccess, with no error pending, ends in null.
            if (nRet == SDK.TPCMReturnCode.pcmSuccess)
            {
                // The StreamFile keeps this stream and the filled native record, which later gives
                // its Id and revisions.
                return new StreamFile(this, tFile);
            }
            return null;
        }
    }
}
