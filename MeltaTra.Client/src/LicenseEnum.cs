/*
 * Licenses hands out a fresh LicenseEnum for each enumeration, and that enumerator walks the
 * server's licences with GetFirstLicense and then GetNextLicense, sharing the cursor m_nPos
 * between calls. Each successful call copies the SDK struct into a new License object. After every
 * SDK call, HandleExceptions runs before the return code is tested, so server errors surface as
 * exceptions rather than as a false result. Count asks the server directly and does not use the
 * enumerator.
 */
using System;
using System.Collections;

namespace MeltaTra.Client
{
    /// <summary>
    /// Walks server licences via a numeric cursor; a null m_oCurrent selects GetFirst.
    /// </summary>
    public class LicenseEnum : IEnumerator
    {
        private Connection m_oConnection;
        private License m_oCurrent;
        /// <summary>
        /// Passed by reference to every first and next call, so the SDK can advance it. Reset
        /// leaves it untouched.
        /// </summary>
        private uint m_nPos;

        public LicenseEnum(Connection oConnect)
        {
            m_oConnection = oConnect;
            m_oCurrent = null;
            m_nPos = 0;
        }

        #region IEnumerator Members

        /// <summary>
        /// Reading this before MoveNext fetches the first licence itself. After a failed MoveNext
        /// that follows earlier successes, this still returns the last licence, since m_oCurrent is
        /// only replaced on success.
        /// </summary>
        public object Current
        {
            get
            {
                if (m_oCurrent == null)
                    MoveNext();
                return m_oCurrent;
            }
        }

        /// <summary>
        /// Returns true only for pcmSuccess. Any other code ends the walk with false and keeps the
        /// previous m_oCurrent.
        /// </summary>
        public bool MoveNext()
        {
            SDK.TLicense tLicense;
            tLicense = new SDK.TLicense();

            SDK.TPCMReturnCode nRet;

            // The null test is what separates the first call from the later ones, so it must stay
            // in step with Reset.
            if (m_oCurrent == null)
                nRet = SDK.PCM_GetFirstLicense(m_oConnection.Handle, ref m_nPos, ref tLicense);
            else
            {
                nRet = SDK.PCM_GetNextLicense(m_oConnection.Handle, ref m_nPos, ref tLicense);
            }

            // Check for any errors
            m_oConnection.HandleExceptions();


            // Create the next license
            if (nRet == SDK.TPCMReturnCode.pcmSuccess)
            {
                // Each text field goes through ToString, so none of them may be null or this
                // throws.
                m_oCurrent = new License(tLicense.strName.ToString(), tLicense.strKey.ToString(), tLicense.strUsers.ToString(),
                    tLicense.nExpires, tLicense.strExpiryVer.ToString(), tLicense.strState.ToString());

                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// With m_oCurrent cleared, the next MoveNext or Current read starts again with
        /// GetFirstLicense.
        /// </summary>
        public void Reset()
        {
            m_oCurrent = null;
        }
        #endregion
    }

    /// <summary>
    /// Immutable snapshot of one licence as read during enumeration.
    /// </summary>
    public class License
    {
        private string m_strName;
        private string m_strKey;
        private string m_strUsers;
        private uint m_nExpires;
        private string m_strExpiryVer;
        private string m_strState;

        public License(string strName, string strKey, string strUsers, uint nExpires, string strExpiryVer, string strState)
        {
            m_strName = strName;
            m_strKey = strKey;
            m_strUsers = strUsers;
            m_nExpires = nExpires;
            m_strExpiryVer = strExpiryVer;
            m_strState = strState;
        }

        public string Name
        {
            get
            {
                return m_strName;
            }
        }

        public string Key
        {
            get
            {
                return m_strKey;
            }
        }

        public string Users
        {
            get
            {
                return m_strUsers;
            }
        }

        public uint Expires
        {
            get
            {
                return m_nExpires;
            }
        }

        public string ExpiryVer
        {
            get
            {
                return m_strExpiryVer;
            }
        }

        public string State
        {
            get
            {
                return m_strState;
            }
        }

    }

    /// <summary>
    /// Count and enumeration both query the server each time; nothing is cached.
    /// </summary>
    public class Licenses : System.Collections.IEnumerable, System.Collections.ICollection
    {
        private Connection m_oConnection;

        public Licenses(Connection oConnect)
        {
            m_oConnection = oConnect;
        }

        #region ICollection Members

        /// <summary>
        /// Count is cast from uint to int, so a huge value would turn negative.
        /// </summary>
        public int Count
        {
            get
            {

                uint nCount = 0;
                // The SDK's return code is discarded here. Only HandleExceptions reports problems,
                // and nCount starts at 0 before the call.
                SDK.PCM_GetLicenseCount(m_oConnection.Handle, ref nCount);

                // Check for any errors
                m_oConnection.HandleExceptions();

                return (int)nCount;

            }
        }

        /// <summary>
        /// The array and index are ignored, so the array is left unchanged.
        /// </summary>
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

        /// <summary>
        /// Returns the collection itself, and IsSynchronized reports false, so callers must lock on
        /// this object themselves.
        /// </summary>
        public object SyncRoot
        {
            get
            {
                return this;
            }
        }

        #endregion

        #region IEnumerable Members

        /// <summary>
        /// Each call returns a new enumerator with its own cursor, so two foreach loops over the
        /// same Licenses do not disturb each other.
        /// </summary>
        public System.Collections.IEnumerator GetEnumerator()
        {
            return new LicenseEnum(m_oConnection);
        }

        #endregion
    }
}
