/*
 * Reads the field values stored on one issue. IssueValues and IssueValueEnum hold only the Issue,
 * and on every call they address the SDK with its connection handle, repository id and issue id.
 * IssueValueEnum steps through values with PCM_GetFirstIssueValue and PCM_GetNextIssueValue,
 * sharing a uint position that the SDK advances by reference. Its GetById and GetByName fetch a
 * single value directly. IssueValue is a plain id and string pair, and its Value setter only
 * changes that object's field.
 */
using System;
using System.Collections.Generic;
using System.Collections;

namespace MeltaTra.Client
{
    public class IssueValueEnum : IEnumerator
    {
        private Issue m_oIssue;
        private IssueValue m_oCurrent;
        /// <summary>
        /// Position counter the SDK reads and writes by reference between the first and next calls.
        /// </summary>
        private uint m_nPos;

        public IssueValueEnum(Issue oIssue)
        {
            m_oIssue = oIssue;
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
            SDK.TIssueValue tIssueValue;
            tIssueValue = new SDK.TIssueValue();

            SDK.TPCMReturnCode nRet;

            // A null m_oCurrent, before the first call or after Reset, starts a fresh walk;
            // otherwise the SDK continues from m_nPos. A failed step returns false but leaves
            // m_oCurrent on the last value.
            if (m_oCurrent == null)
                nRet = SDK.PCM_GetFirstIssueValue(
                    m_oIssue.Connection.Handle, m_oIssue.Repository.Id, m_oIssue.Id, 
                    ref m_nPos, ref tIssueValue);
            else
            {
                nRet = SDK.PCM_GetNextIssueValue(
                    m_oIssue.Connection.Handle, m_oIssue.Repository.Id, m_oIssue.Id, 
                    ref m_nPos, ref tIssueValue);
            }


            // Check for any errors
            m_oIssue.Connection.HandleExceptions();


            // Get the next issue value
            if (nRet == SDK.TPCMReturnCode.pcmSuccess)
            {
                m_oCurrent = new IssueValue(tIssueValue.nFieldValueId, tIssueValue.strFieldValue);
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Returns null on any non-success code, after HandleExceptions has already run.
        /// </summary>
        public IssueValue GetById(ushort nIssueValueId)
        {
            SDK.TIssueValue tIssueValue;
            tIssueValue = new SDK.TIssueValue();

            SDK.TPCMReturnCode nRet = SDK.PCM_GetIssueValueById(
                m_oIssue.Connection.Handle, m_oIssue.Repository.Id, m_oIssue.Id, 
                ref tIssueValue, nIssueValueId);

            // Check for any errors
            m_oIssue.Connection.HandleExceptions();


            // Create the value
            if (nRet == SDK.TPCMReturnCode.pcmSuccess)
            {
                return new IssueValue(tIssueValue.nFieldValueId, tIssueValue.strFieldValue);
            }
            else
                return null;
        }

        /// <summary>
        /// Resolves the name to a field of the issue and uses that field's Id as the value id for
        /// PCM_GetIssueValueById. The Id is narrowed to ushort, so only the low 16 bits survive
        /// (65537 becomes 1). Returns null on a non-success code.
        /// </summary>
        public IssueValue GetByName(string strValueName)
        {
            SDK.TIssueValue tIssueValue;
            tIssueValue = new SDK.TIssueValue();

            // get the field id from the name
            ushort nIssueValueId = (ushort)m_oIssue.FieldByName(strValueName, false).Id;

            SDK.TPCMReturnCode nRet = SDK.PCM_GetIssueValueById(
                m_oIssue.Connection.Handle, m_oIssue.Repository.Id, m_oIssue.Id, 
                ref tIssueValue, nIssueValueId);

            // Check for any errors
            m_oIssue.Connection.HandleExceptions();


            // Create the value
            if (nRet == SDK.TPCMReturnCode.pcmSuccess)
            {
                return new IssueValue(tIssueValue.nFieldValueId, tIssueValue.strFieldValue);
            }
            else
                return null;
        }

        public void Reset()
        {
            m_oCurrent = null;
        }
        #endregion
    }

    public class IssueValue
    {
        private uint m_nId;
        private string m_strValue;

        public IssueValue(uint nId, string strValue)
        {
            m_nId = nId;
            m_strValue = strValue;
        }

        public uint Id 
        {
            get
            {
                return m_nId;
            }
        }

        public string Value
        {
            get
            {
                return m_strValue;
            }
            set
            {
                m_strValue = value;
            }
        }
    }

    public class IssueValues : IEnumerable
    {
        private Issue m_oIssue;

        public IssueValues(Issue oIssue)
        {
            m_oIssue = oIssue;
        }

        public int Count
        {
            get
            {

                uint nCount = 0;
                // Count asks the SDK on each read rather than counting enumerated items.
                SDK.PCM_GetIssueValueCount(m_oIssue.Connection.Handle, m_oIssue.Repository.Id, m_oIssue.Id, ref nCount);

                // Check for any errors
                m_oIssue.Connection.HandleExceptions();

                return (int)nCount;

            }
        }

        public IssueValue ById(uint nId)
        {
            foreach (IssueValue oIssueValue in this)
            {
                if (oIssueValue.Id == nId)
                    return oIssueValue;
            }

            return null;
        }

        /// <summary>
        /// Uses Value.Equals, so an item whose Value is null throws NullReferenceException instead
        /// of being skipped; otherwise the comparison is ordinal and case-sensitive.
        /// </summary>
        public IssueValue ByName(string strName)
        {
            foreach (IssueValue oIssueValue in this)
            {
                if (oIssueValue.Value.Equals(strName))
                    return oIssueValue;
            }

            return null;
        }

        /// <summary>
        /// Direct lookup by value id through a throwaway enumerator; the uint id is cast to ushort,
        /// so ids above 65535 wrap.
        /// </summary>
        public IssueValue this[uint nFieldValueId]
        {
            get
            {
                return new IssueValueEnum(m_oIssue).GetById((ushort)nFieldValueId);
            }
        }

        /// <summary>
        /// Looks up by field name, not by stored text; ByName is the search that matches on Value.
        /// </summary>
        public IssueValue this[string strFieldName]
        {
            get
            {
                return new IssueValueEnum(m_oIssue).GetByName(strFieldName);
            }
        }

        #region IEnumerable Members

        public IEnumerator GetEnumerator()
        {
            return new IssueValueEnum(m_oIssue);
        }

        #endregion
    }
}
