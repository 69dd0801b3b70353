/*
 * Wraps the issue types reachable through a connection. IssueTypes hands out an IssueTypeEnum,
 * which pulls one TIssueType record from the SDK per MoveNext and copies it into a read-only
 * IssueType. The first call starts the walk and later calls continue it through a shared position
 * pointer. IssueType keeps the connection and its own id, so on every read its Actions, Fields,
 * States, CreationAction, DisplayField and XrcString properties issue new SDK-backed queries
 * scoped to that id. Each SDK call in these classes is followed by Connection.HandleExceptions
 * before the return code is looked at.
 */
using System;
using System.Collections.Generic;
using System.Collections;

namespace MeltaTra.Client
{
    public class IssueTypeEnum : IEnumerator
    {
        private Connection m_oConnection;
        private IssueType m_oCurrent;
        /// <summary>
        /// Position pointer the SDK reads and writes by reference across the first and next calls;
        /// this class only passes it along and never inspects it.
        /// </summary>
        private IntPtr m_nPos;

        public IssueTypeEnum(Connection oConnect) 
        {
            m_oConnection = oConnect;
            m_oCurrent = null;
            m_nPos = IntPtr.Zero;
        }

        #region IEnumerator Members

        public object Current
        {
            get 
            {
                // Reading Current before any MoveNext triggers the first fetch here, so Current
                // returns null only if that fetch does not succeed.
                if (m_oCurrent == null)
                    MoveNext();
                return m_oCurrent;
            }
        }

        public bool MoveNext()
        {
            SDK.TIssueType tIssueType;
            tIssueType = new SDK.TIssueType();

            SDK.TPCMReturnCode nRet;

            // A null m_oCurrent is what selects a fresh walk, which holds before the first call
            // and after Reset, so Reset restarts from the first type. A failed step does not clear
            // m_oCurrent, so Current still returns the last type.
            if (m_oCurrent == null)
                nRet = SDK.PCM_GetFirstIssueType(m_oConnection.Handle, ref m_nPos, ref tIssueType);
            else
            {
                nRet = SDK.PCM_GetNextIssueType(m_oConnection.Handle, ref m_nPos, ref tIssueType);
            }

            // Check for any errors
            m_oConnection.HandleExceptions();


            // Create the next issue type
            if (nRet == SDK.TPCMReturnCode.pcmSuccess)
            {
                m_oCurrent = new IssueType(tIssueType.nId, tIssueType.strName,
                    tIssueType.strIssueRefFormat, tIssueType.nCreationAction,
                    tIssueType.nDisplayField, tIssueType.nDefaultSubmissionAction, m_oConnection);
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Direct lookup that skips enumeration. On any non-success code it returns a placeholder
        /// with id 0 and name "Unknown", bound to this connection, instead of null, so a null check
        /// cannot tell a caller the type was missing.
        /// </summary>
        public IssueType GetById(uint nIssueTypeId)
        {
            SDK.TIssueType tIssueType;
            tIssueType = new SDK.TIssueType();

            SDK.TPCMReturnCode nRet = SDK.PCM_GetIssueTypeById(m_oConnection.Handle, ref tIssueType, nIssueTypeId);

            // Check for any errors
            m_oConnection.HandleExceptions();

            IssueType oResult;

            // Create the issue type
            if (nRet == SDK.TPCMReturnCode.pcmSuccess)
            {
                oResult = new IssueType(tIssueType.nId, tIssueType.strName,
                    tIssueType.strIssueRefFormat, tIssueType.nCreationAction,
                    tIssueType.nDisplayField, tIssueType.nDefaultSubmissionAction, m_oConnection);
            }
            else
            {
                // return a dummy issue type
                oResult = new IssueType(0, "Unknown", String.Empty, 0, 0, 0, m_oConnection);
            }

            return oResult;
        }

        public void Reset()
        {
            m_oCurrent = null;
        }
        #endregion
    }

    public class IssueType
    {
        private uint m_nId;
        private string m_strName;
        private string m_strIssueRefFormat;
        private uint m_nCreationAction;
        private uint m_nDisplayField;
        private uint m_nDefaultSubmissionAction;
        private Connection m_oConnection;

        public IssueType(uint nId, string strName, string strIssueRefFormat,
            uint nCreationAction, uint nDisplayField, uint nDefaultSubmissionAction, Connection oConnection)
        {
            m_nId = nId;
            m_strName = strName;
            m_strIssueRefFormat = strIssueRefFormat;
            m_nCreationAction = nCreationAction;
            m_nDisplayField = nDisplayField;
            m_nDefaultSubmissionAction = nDefaultSubmissionAction;
            m_oConnection = oConnection;
        }

        public uint Id
        {
            get
            {
                return m_nId;
            }
        }

        public string Name
        {
            get
            {
                return m_strName;
            }
        }

        public string IssueRefFormat
        {
            get
            {
                return m_strIssueRefFormat;
            }
        }

        public IssueAction CreationAction
        {
            get
            {
                // Nothing is cached: each read builds an action enumerator for this type and
                // resolves the stored creation action id through it, so repeated reads repeat the
                // work.
                IssueActionEnum oActionEnum = new IssueActionEnum(m_oConnection, m_nId);

                return oActionEnum.GetById(m_nCreationAction);
            }
        }

        public IssueField DisplayField
        {
            get
            {
                // Resolved the same way as CreationAction, against a field enumerator built for
                // this type's id.
                IssueFieldEnum oFieldEnum = new IssueFieldEnum(m_oConnection, m_nId);

                return oFieldEnum.GetById(m_nDisplayField);
            }
        }

        public uint DefaultSubmissionAction
        {
            get
            {
                return m_nDefaultSubmissionAction;
            }
        }

        public string XrcString
        {
            get
            {
                SDK.TIssueXRC tXRC;
                tXRC = new SDK.TIssueXRC();

                // Fetched on every read; a non-success code yields String.Empty rather than null.
                SDK.TPCMReturnCode nRet = SDK.PCM_GetIssueTypeXRC(m_oConnection.Handle, ref tXRC, m_nId);

                // Check for any errors
                m_oConnection.HandleExceptions();

                // Check for a response
                if (nRet == SDK.TPCMReturnCode.pcmSuccess)
                    return tXRC.strXRC;
                return String.Empty;
            }
        }

        /// <summary>
        /// Actions, Fields and States each return a new collection bound to this connection and
        /// type id, and none of them holds items of its own.
        /// </summary>
        public IssueActions Actions
        {
            get
            {
                return new IssueActions(m_oConnection, m_nId);
            }
        }

        public IssueFields Fields
        {
            get
            {
                return new IssueFields(m_oConnection, m_nId);
            }
        }

        public IssueStates States
        {
            get
            {
                return new IssueStates(m_oConnection, m_nId);
            }
        }
    }

    public class IssueTypes : IEnumerable, System.Collections.ICollection
    {
        private Connection m_oConnection;

        public IssueTypes(Connection oConnect) 
        {
            m_oConnection = oConnect;
        }

        /// <summary>
        /// Linear scan over a fresh IssueTypeEnum, costing one SDK step per type visited. Unlike
        /// IssueTypeEnum.GetById, it returns null when nothing matches.
        /// </summary>
        public IssueType ById(uint nId)
        {
            foreach (IssueType oIssueType in this)
            {
                if (oIssueType.Id == nId)
                    return oIssueType;
            }

            return null;
        }

        public IssueType ByName(string strName)
        {
            foreach (IssueType oIssueType in this)
            {
                if (oIssueType.Name == strName)
                    return oIssueType;
            }

            return null;
        }

        #region ICollection Members

        public int Count
        {
            get 
            {
                
                uint nCount = 0;
                // The return code of PCM_GetIssueTypeCount is not examined, only HandleExceptions
                // follows it, and nCount stays 0 unless the SDK writes it.
                SDK.PCM_GetIssueTypeCount(m_oConnection.Handle, ref nCount);

                // Check for any errors
                m_oConnection.HandleExceptions();

                return (int)nCount;

            }
        }

        public void CopyTo(Array array, int index)
        {
            
        }

        public bool IsSynchronized
        {
            get 
            {
                return false;
            }
        }

        public object SyncRoot
        {
            get 
            {
                return this;
            }
        }

        #endregion

        #region IEnumerable Members

        public IEnumerator GetEnumerator() 
        {
            return new IssueTypeEnum(m_oConnection);
        }

        #endregion
    }
    
}
