using System;
using System.Collections;

namespace MeltaTra.Client
{
	/// <summary>
	/// Enumerates the fields for an issue type (Bug, Defect, Enhancement, etc)
	/// </summary>
	public class IssueFieldEnum : IEnumerator
	{
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="oConnect">
		/// The Connection object being used
		/// </param>
		/// <param name="nIssueTypeId">
		/// The id of the issue type whose fields must be iterated.
		/// </param>
		public IssueFieldEnum(Connection oConnect, uint nIssueTypeId)
		{
			m_oConnection = oConnect;
			m_nIssueType = nIssueTypeId;
			m_oCurrent = null;
			m_nPos = IntPtr.Zero;
		}

		/// <summary>
		/// Return the current (first) field. If MoveNext has not been called, MoveNext is also called.
		/// </summary>
		/// <remarks>
		/// Part of the IEnumerator interface.
		/// </remarks>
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

		/// <summary>
		/// Move to the next field
		/// </summary>
		/// <returns>
		/// True if there is another field, False otherwise
		/// </returns>
		/// <remarks>
		/// Part of the IEnumerator interface.
		/// </remarks>
		public bool MoveNext()
		{
			SDK.TIssueField tField = new SDK.TIssueField();
			SDK.TPCMReturnCode rv;
			// A null m_oCurrent is the only sign that the walk has not started, so the first call,
			// and the first after Reset, seeds the m_nPos cursor with the first-field call, and
			// later calls continue from that cursor.
			if (m_oCurrent == null)
			{
				rv = SDK.PCM_GetFirstIssueField(m_oConnection.Handle,
					m_nIssueType, ref m_nPos, ref tField);
			}
			else
			{
				rv = SDK.PCM_GetNextIssueField(m_oConnection.Handle,
					m_nIssueType, ref m_nPos, ref tField);
			}
			// This is called after the SDK call and before the return code is checked, in both the
			// first-field and next-field paths.
			m_oConnection.HandleExceptions();
			if (rv == SDK.TPCMReturnCode.pcmSuccess)
			{
				m_oCurrent = new IssueField(tField.nId, tField.nType,
					tField.strName, tField.strLabel, tField.strDefault,
					tField.tValueType, tField.bMultiLine, tField.nMaxChars,
					tField.nMinValue, tField.nMaxValue, tField.strValues,
					m_oConnection);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Get a field by id.
		/// </summary>
		/// <param name="nIssueFieldId">
		/// The id of the field to get
		/// </param>
		/// <returns>
		/// The field whose id is nIssueFieldId, or a dummy field if the id is invalid.
		/// </returns>
		public IssueField GetById(uint nIssueFieldId)
		{
			SDK.TIssueField field = new SDK.TIssueField();
			SDK.TPCMReturnCode rv;

			rv = SDK.PCM_GetIssueFieldById(m_oConnection.Handle,
				ref field, nIssueFieldId);

			m_oConnection.HandleExceptions();

			IssueField oField;
			if (rv == SDK.TPCMReturnCode.pcmSuccess)
			{
				oField = new IssueField(field.nId, field.nType,
					field.strName, field.strLabel, field.strDefault,
					field.tValueType, field.bMultiLine, field.nMaxChars,
					field.nMinValue, field.nMaxValue, field.strValues,
					m_oConnection);
			}
			else
			{
				// If the lookup fails, this returns a placeholder with id 0 and name "Unknown"
				// instead of null, so callers always get a field object back.
				oField = new IssueField(0, 0, "Unknown", String.Empty,
					String.Empty, SDK.TPCMIssueValueType.pcmIssuevalueNone,
					false, 0, 0, 0, String.Empty, m_oConnection);
			}
			return oField;
		}

		/// <summary>
		/// Start the enumeration again.
		/// </summary>
		/// <remarks>
		/// This resets the enumerator to the beginning.
		/// Part of the IEnumerator interface.
		/// </remarks>
		public void Reset()
		{
			// Only the current item is cleared. m_nPos is left as it is, and the next MoveNext
			// starts again with the first-field call, which takes the cursor by ref.
			m_oCurrent = null;
		}


		// Private Fields
		private Connection m_oConnection;
		private IssueField m_oCurrent;
		private IntPtr m_nPos;
		private uint m_nIssueType;
	}
}
