using System.Collections;

namespace MeltaTra.Client
{
	/// <summary>
	/// Represents a collection of IssueFields. For use in foreach() statements.
	/// </summary>
	public class IssueFields : IEnumerable
	{
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="oConnect">
		/// The Connection object being used
		/// </param>
		/// <param name="nIssueTypeId">
		/// The id of the issue type whose fields are to be enumerated.
		/// </param>
		public IssueFields(Connection oConnect, uint nIssueTypeId)
		{
			m_oConnection = oConnect;
			m_nIssueType = nIssueTypeId;
		}

		/// <summary>
		/// The number of fields in this issue type.
		/// </summary>
		public int Count
		{
			get
			{
				// The count starts at 0 and the SDK return code is not checked, so 0 comes back
				// unless the call writes a count.
				uint nCount = 0;
				SDK.PCM_GetIssueFieldCount(m_oConnection.Handle,
					m_nIssueType, ref nCount);
				m_oConnection.HandleExceptions();
				return (int)nCount;
			}
		}

		/// <summary>
		/// Get an IssueField by its fields's id.
		/// </summary>
		/// <param name="nId">
		/// The id of the field you are looking for.
		/// </param>
		/// <returns>
		/// The field whose id is nId or null.
		/// </returns>
		public IssueField ById(uint nId)
		{
			// This starts a new SDK walk over the fields on every call. The first match wins, and
			// it returns null if no field matches.
			foreach (IssueField oField in this)
			{
				if (oField.Id == nId)
				{
					return oField;
				}
			}
			return null;
		}

		/// <summary>
		/// Get an IssueField by its name.
		/// </summary>
		/// <param name="strName">
		/// The name of the field you are looking for.
		/// </param>
		/// <returns>
		/// The field whose name is strName or null.
		/// </returns>
		public IssueField ByName(string strName)
		{
			foreach (IssueField oField in this)
			{
				// The == comparison on strings is ordinal and case-sensitive.
				if (oField.Name == strName)
				{
					return oField;
				}
			}
			return null;
		}

		/// <summary>
		/// Gets an enumerator that iterates through this collection.
		/// </summary>
		/// <returns>
		/// The enumerator.
		/// </returns>
		/// <remarks>
		/// Part of the IEnumerable interface.
		/// </remarks>
		public IEnumerator GetEnumerator()
		{
			// Each call returns a new enumerator, so loops running at the same time never share a
			// cursor.
			return new IssueFieldEnum(m_oConnection, m_nIssueType);
		}

		// Private members
		private Connection m_oConnection;
		private uint m_nIssueType;
	}
}
