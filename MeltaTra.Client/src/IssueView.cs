/*
 * Browses the issue views of a repository, which form a tree: each view has a parent id, and views
 * of type pcmIssueviewFolder act as folders for further views. IssueViews stands for the children
 * of one parent id. Enumerating it drives IssueViewEnum through the SDK's first and next calls for
 * that repository and parent, producing IssueView snapshots. ByPath resolves slash-separated paths
 * by creating a child IssueViews for each folder segment. An IssueView's Issues property opens an
 * Issues collection for the repository keyed by the view's id.
 */
using System;
using System.Collections.Generic;
using System.Collections;

namespace MeltaTra.Client
{
    public class IssueViewEnum : IEnumerator
    {
        private Repository m_oRepository;
        private IssueView m_oCurrent;
        private uint m_nPos;
        /// <summary>
        /// Restricts enumeration to the direct children of this parent id; GetById and GetByName do
        /// not pass it to the SDK.
        /// </summary>
        private uint m_nParentId;

        public IssueViewEnum(Repository oRepository, uint nParentId) 
        {
            m_oRepository = oRepository;
            m_nParentId = nParentId;
            m_oCurrent = null;
            m_nPos = 0;
        }

        #region IEnumerator Members

        public object Current
        {
            get 
            {
                if (m_oCurrent == null)
                    MoveNext();
                return m_oCurrent;
            }
        }

        public bool MoveNext()
        {
            SDK.TIssueView tIssueView;
            tIssueView = new SDK.TIssueView();

            SDK.TPCMReturnCode nRet;

            // A null m_oCurrent selects PCM_GetFirstIssueView, which is the case before the first
            // step and after Reset. A failed step leaves the last view in m_oCurrent.
            if (m_oCurrent == null)
                nRet = SDK.PCM_GetFirstIssueView(m_oRepository.Connection.Handle,
                    m_oRepository.Id, m_nParentId, ref m_nPos, ref tIssueView);
            else
            {
                nRet = SDK.PCM_GetNextIssueView(m_oRepository.Connection.Handle,
                    m_oRepository.Id, m_nParentId, ref m_nPos, ref tIssueView);
            }


            // Check for any errors
            m_oRepository.Connection.HandleExceptions();


            // Create the next IssueView
            if (nRet == SDK.TPCMReturnCode.pcmSuccess ||
                nRet == SDK.TPCMReturnCode.pcmSuccessButArrayTooSmall)
            {
                // Reached on pcmSuccess and also on pcmSuccessButArrayTooSmall, so a view is built
                // from whatever the struct holds, including its anFilterTypes array. GetById and
                // GetByName accept the same two codes.
                m_oCurrent = new IssueView(tIssueView.nId, tIssueView.nParentId, tIssueView.strName, 
                    tIssueView.tViewType, tIssueView.anFilterTypes, tIssueView.nUserAccess, 
                    m_oRepository);
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Fetches one view by id without walking, and returns null when the SDK reports neither
        /// accepted code.
        /// </summary>
        public IssueView GetById(uint nIssueViewId)
        {
            SDK.TIssueView tIssueView;
            tIssueView = new SDK.TIssueView();

            SDK.TPCMReturnCode nRet = SDK.PCM_GetIssueViewById(m_oRepository.Connection.Handle, 
                m_oRepository.Id, ref tIssueView, nIssueViewId);

            // Check for any errors
            m_oRepository.Connection.HandleExceptions();


            // Create the IssueView
            IssueView oResult = null;
            if (nRet == SDK.TPCMReturnCode.pcmSuccess ||
                nRet == SDK.TPCMReturnCode.pcmSuccessButArrayTooSmall)
            {
                 oResult = new IssueView(tIssueView.nId, tIssueView.nParentId, tIssueView.strName, 
                    tIssueView.tViewType, tIssueView.anFilterTypes, tIssueView.nUserAccess, 
                    m_oRepository);
            }

            return oResult;
        }

        /// <summary>
        /// The SDK does this name lookup, unlike IssueViews.ByName, which only scans the children
        /// of one parent.
        /// </summary>
        public IssueView GetByName(string strName)
        {
            SDK.TIssueView tIssueView;
            tIssueView = new SDK.TIssueView();

            SDK.TPCMReturnCode nRet = SDK.PCM_GetIssueViewByName(m_oRepository.Connection.Handle, 
                m_oRepository.Id, ref tIssueView, strName);

            // Check for any errors
            m_oRepository.Connection.HandleExceptions();


            // Create the IssueView
            IssueView oResult = null;
            if (nRet == SDK.TPCMReturnCode.pcmSuccess ||
                nRet == SDK.TPCMReturnCode.pcmSuccessButArrayTooSmall)
            {
                 oResult = new IssueView(tIssueView.nId, tIssueView.nParentId, tIssueView.strName, 
                    tIssueView.tViewType, tIssueView.anFilterTypes, tIssueView.nUserAccess, 
                    m_oRepository);
            }

            return oResult;
        }

        public void Reset()
        {
            m_oCurrent = null;
        }
        #endregion
    }

    public class IssueView
    {
        private uint m_nId;
        private uint m_nParentId;
        private string m_strName;
        private SDK.TPCMIssueViewType m_tViewType;
        private uint[] m_anFilterTypes;
        private uint m_nUserAccess;
        private Repository m_oRepository;

        public IssueView(uint nId, uint nParentId, string strName, 
            SDK.TPCMIssueViewType tViewType, uint[] anFilterTypes, uint nUserAccess, 
            Repository oRepository)
        {
            m_nId = nId;
            m_nParentId = nParentId;
            m_strName = strName;
            m_tViewType = tViewType;
            m_anFilterTypes = anFilterTypes;
            m_nUserAccess = nUserAccess;
            m_oRepository = oRepository;
        }

        public uint Id
        {
            get
            {
                return m_nId;
            }
        }

        public uint ParentId
        {
            get
            {
                return m_nParentId;
            }
        }
        
        public string Name
        {
            get
            {
                return m_strName;
            }
        }

        public SDK.TPCMIssueViewType ViewType
        { 
            get
            {
                return m_tViewType;
            }
        }

        /// <summary>
        /// Returns the stored array itself, so changes a caller makes to its elements show through
        /// this view.
        /// </summary>
        public uint[] FilterTypes
        {
            get
            {
                return m_anFilterTypes;
            }
        }

        public uint UserAccess
        {
            get
            {
                return m_nUserAccess;
            }
        }

        public Issues Issues
        {
            get
            {
                // Creates a new Issues collection on each read, passing this view's id as its
                // second argument.
                return new Issues(m_oRepository, m_nId);
            }
        }
    }

    public class IssueViews : IEnumerable
    {
        private Repository m_oRepository;
        private uint m_nParentId;

        public IssueViews(Repository oRepository, uint nParentId)
        {
            m_oRepository = oRepository;
            m_nParentId = nParentId;
        }

        public int Count
        {
            get
            {
                uint nCount = 0;
                // Asked of the SDK for this parent's children on each read, not derived from
                // enumeration.
                SDK.PCM_GetIssueViewCount(m_oRepository.Connection.Handle, 
                    m_oRepository.Id, m_nParentId, ref nCount);

                // Check for any errors
                m_oRepository.Connection.HandleExceptions();

                return (int)nCount;
            }
        }

        public IssueView ById(uint nId)
        {
            foreach (IssueView oIssueView in this)
            {
                if (oIssueView.Id == nId)
                    return oIssueView;
            }

            return null;
        }

        /// <summary>
        /// Scans direct children only, comparing with ordinal, case-sensitive ==; ByPath is the way
        /// into subfolders.
        /// </summary>
        public IssueView ByName(string strName)
        {
            foreach (IssueView oIssueView in this)
            {
                if (oIssueView.Name == strName)
                    return oIssueView;
            }

            return null;
        }

        public IssueView this[string strPath]
        {
            get
            {
                return ByPath(strPath);
            }
        }

        /// <summary>
        /// Returns this instance when the id matches its own parent, otherwise a new collection for
        /// that parent's direct children; the id is not checked against the server.
        /// </summary>
        public IssueViews this[uint nParentId]
        {
            get
            {
                if (nParentId == m_nParentId)
                    return this;
                
                return new IssueViews(m_oRepository, nParentId);
            }
        }

        /// <summary>
        /// Splits at the first slash. For "Team/Open/Mine" it looks among this parent's children
        /// for a folder view named "Team", then resolves "Open/Mine" inside it recursively. Only
        /// the first matching folder is descended into; if the rest of the path is not found there,
        /// null comes back without trying other folders of that name. The last segment matches any
        /// view type by name. A path starting with "/" gives nPos 0 and is compared whole against
        /// the names.
        /// </summary>
        public IssueView ByPath(string strPath)
        {
            int nPos = strPath.IndexOf("/");

            if (nPos > 0)
            {
                String strCurrentFolder = strPath.Substring(0, nPos);
                String strRemainingPath = strPath.Substring(nPos + 1);

                // Get the current folders Id
                foreach (IssueView oItem in this)
                {
                    if (oItem.Name == strCurrentFolder && oItem.ViewType == SDK.TPCMIssueViewType.pcmIssueviewFolder)
                    {
                        return new IssueViews(m_oRepository, oItem.Id).ByPath(strRemainingPath);
                    }                             
                }
            }
            else 
            {
                foreach (IssueView oItem in this)
                {
                    if (oItem.Name == strPath)
                    {
                        return oItem;
                    }
                }
            }

            return null;
        }

        #region IEnumerable Members

        public IEnumerator GetEnumerator()
        {
            return new IssueViewEnum(m_oRepository, m_nParentId);
        }

        #endregion
    }
}
